/*
 * Routes clicks from the markup to the view model and the ExplainerLottie animation, keeping both
 * in step: step buttons select a phase and seek to its start frame, and play/pause flips the
 * paused flag and the animation together.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using PhotoCleaner.Avalonia.ViewModels;

namespace PhotoCleaner.Avalonia.Views;

public partial class MobileReceiveView : UserControl
{
    public MobileReceiveView()
    {
        InitializeComponent();
        // Library options, device rows and thumbnails are built in code (MobileReceiveView.3/.4/.5).
        LibraryList.ItemTemplate = new FuncDataTemplate<LibraryPickerItemViewModel>((_, _) => (Control)XamlClosure_17.Build_2(null!));
        DeviceList.ItemTemplate = new FuncDataTemplate<DeviceItemViewModel>((_, _) => (Control)XamlClosure_17.Build_4(null!));
        LiveThumbs.ItemsPanel = CompactItemsPanelTemplate;
        LiveThumbs.ItemTemplate = ThumbnailTemplate;
        SummaryThumbs.ItemsPanel = LargeItemsPanelTemplate;
        SummaryThumbs.ItemTemplate = ThumbnailTemplate;
    }

    void OnThumbnailClicked(object? sender, PointerReleasedEventArgs e)
    {
        // Only a Border whose Tag holds a ReceivedPhotoItem reacts; other senders are ignored.
        if (sender is Border { Tag: ReceivedPhotoItem photo })
        {
            photo.OpenPhotoCommand.Execute(null);
        }
    }

    void OnExplainerStepClick(object? sender, RoutedEventArgs e)
    {
        // The phase comes from the button's string Tag, so "2" selects phase 2; a missing or
        // non-numeric Tag does nothing.
        if (sender is not Button { Tag: string tag } ||
            !int.TryParse(tag, out var phase))
        {
            return;
        }

        if (DataContext is not MobileReceiveViewModel viewModel)
        {
            return;
        }

        viewModel.SelectExplainerPhase(phase);
        ExplainerLottie.Seek(MobileReceiveViewModel.ExplainerPhaseStartFrames[phase]);
    }

    void OnExplainerPlayPauseClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MobileReceiveViewModel viewModel)
        {
            return;
        }

        // The view model's flag decides the direction, and the animation is set to match it.
        if (viewModel.IsExplainerPaused)
        {
            viewModel.SetExplainerPaused(false);
            ExplainerLottie.IsPlaying = true;
        }
        else
        {
            viewModel.SetExplainerPaused(true);
            ExplainerLottie.IsPlaying = false;
        }
    }
}
