/*
 * Drives the mobile teaser page: a window of three screenshots slides over a fixed list of five,
 * with one indicator dot per start position, and a beta e-mail field submits through
 * INotifySignupService. SetCarouselIndex clamps the start position, then RefreshCarousel refills
 * the window and moves the active dot. The notify command is enabled only while idle, before a
 * successful submit and when the address passes a loose shape check; each setter that changes one
 * of these makes the command check again. MobileShot decodes its bitmap on first use and raises
 * Caption again on culture changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>
    /// The "Mobile" page: a carousel of phone screenshots (three visible at a time)
    /// with a beta-interest e-mail signup.
    /// </summary>
    public class MobileComingSoonViewModel : BaseViewModel
    {
        /// <summary>
        /// Width of the screenshot window.
        /// </summary>
        private const int VisibleCount = 3;
        private readonly INotifySignupService _notifySignupService;
        private readonly List<MobileShot> _shots;
        private int _carouselIndex;
        private bool _isSubmitted;
        private string _betaEmail = string.Empty;

        public MobileComingSoonViewModel(INotifySignupService notifySignupService)
        {
            _notifySignupService = notifySignupService;

            // Phone screenshots in carousel order, each with its localized caption.
            var loc = LocalizationManager.Instance;
            // The list order is the carousel order; each caption is a delegate, so it reads the
            // current culture's text.
            _shots = new List<MobileShot>
            {
                new("app-01-home.jpg", () => loc.MobCsShotConnect),
                new("app-02-mode.jpg", () => loc.MobCsShotMode),
                new("app-03-gallery.jpg", () => loc.MobCsShotPick),
                new("app-05-transfer.jpg", () => loc.MobCsShotTransfer),
                new("app-06-allsent.jpg", () => loc.MobCsShotAllSent),
            };

            VisibleShots = new ObservableCollection<MobileShot>();
            // Five shots and a window of three give start positions 0, 1 and 2, so three dots.
            int maxIndex = _shots.Count - VisibleCount; // 2
            Dots = new ObservableCollection<CarouselDot>();
            for (int i = 0; i <= maxIndex; i++)
                Dots.Add(new CarouselDot(i));

            // A dot passes its own index; SetCarouselIndex clamps it before use.
            SelectDotCommand = new RelayCommand<int>(SetCarouselIndex);
            NotifyCommand = new AsyncRelayCommand(SubmitAsync,
                () => !IsBusy && !IsSubmitted && LooksLikeEmail(BetaEmail));

            // Fills the window for start index 0 and marks the first dot active.
            RefreshCarousel();
        }

        /// <summary>The three images currently shown (a window of the full set).</summary>
        public ObservableCollection<MobileShot> VisibleShots { get; }

        /// <summary>Indicator dots, one per carousel start position.</summary>
        public ObservableCollection<CarouselDot> Dots { get; }

        public ICommand SelectDotCommand { get; }
        public ICommand NotifyCommand { get; }

        public string BetaEmail
        {
            get => _betaEmail;
            set
            {
                if (SetProperty(ref _betaEmail, value))
                    ((AsyncRelayCommand)NotifyCommand).NotifyCanExecuteChanged();
            }
        }

        public bool IsSubmitted
        {
            get => _isSubmitted;
            private set
            {
                if (SetProperty(ref _isSubmitted, value))
                    ((AsyncRelayCommand)NotifyCommand).NotifyCanExecuteChanged();
            }
        }

        private void SetCarouselIndex(int index)
        {
            // Clamping keeps the window inside the list: with five shots the start runs from 0 to
            // 2, so 5 becomes 2 and -1 becomes 0.
            int maxIndex = _shots.Count - 3;
            index = Math.Clamp(index, 0, maxIndex);
            // Skips a refresh that would change nothing, but still refills when the window is not
            // full.
            if (index == _carouselIndex && VisibleShots.Count == 3)
                return;
            _carouselIndex = index;
            RefreshCarousel();
        }

        private void RefreshCarousel()
        {
            // The window is cleared and refilled in order rather than patched.
            VisibleShots.Clear();
            for (int i = 0; i < 3; i++)
                VisibleShots.Add(_shots[_carouselIndex + i]);
            foreach (var dot in Dots)
                dot.IsActive = dot.Index == _carouselIndex;
        }

        private async Task SubmitAsync()
        {
            // The shape check is repeated here as well as in the command's CanExecute.
            if (!LooksLikeEmail(BetaEmail))
                return;
            // The command's predicate reads IsBusy, so it is told to check again once IsBusy
            // changes.
            IsBusy = true;
            ((AsyncRelayCommand)NotifyCommand).NotifyCanExecuteChanged();
            try
            {
                string lang = LocalizationManager.Instance.Language;
                bool ok = await _notifySignupService.NotifyAsync(BetaEmail.Trim(), lang, null, "mobile");
                // A false result leaves IsSubmitted false, so the form stays open to retry.
                if (ok)
                    IsSubmitted = true;
            }
            catch
            {
                // A failed request leaves the form open to retry.
            }
            finally
            {
                // Runs after success, a false result or an exception, so the button never stays
                // disabled because of IsBusy.
                IsBusy = false;
                ((AsyncRelayCommand)NotifyCommand).NotifyCanExecuteChanged();
            }
        }

        /// <summary>Light client-side shape check; the endpoint enforces the real one.</summary>
        internal static bool LooksLikeEmail(string? value)
        {
            value = value?.Trim() ?? string.Empty;
            int at = value.IndexOf('@');
            return at > 0 && value.IndexOf('.', at) > at + 1 && !value.EndsWith('.');
        }
    }

    /// <summary>A real phone screenshot plus its localized caption, decoded lazily once.</summary>
    public sealed class MobileShot : INotifyPropertyChanged
    {
        private readonly string _assetFile;
        private readonly Func<string> _caption;
        /// <summary>
        /// Decoded bitmap, null until Image is first read and reused afterwards.
        /// </summary>
        private Bitmap? _image;

        public MobileShot(string assetFile, Func<string> caption)
        {
            _assetFile = assetFile;
            _caption = caption;
            // Re-read the caption when the culture changes.
            LocalizationManager.Instance.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Caption));
        }

        /// <summary>
        /// The asset is opened and decoded on first access; later reads return the cached bitmap.
        /// </summary>
        public Bitmap Image => _image ??= LoadBitmap(_assetFile);

        private static Bitmap LoadBitmap(string assetFile)
        {
            using var stream = AssetLoader.Open(new Uri(
                "avares://Selletix/Assets/MobileShots/" + assetFile));
            return new Bitmap(stream);
        }

        /// <summary>
        /// Evaluated on every read, so it follows the current culture.
        /// </summary>
        public string Caption => _caption();

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>An indicator dot whose active state drives its width.</summary>
    public sealed class CarouselDot : INotifyPropertyChanged
    {
        private bool _isActive;

        public CarouselDot(int index) => Index = index;

        public int Index { get; }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                // Setting the same value raises nothing. A change also raises DotWidth, because
                // the width is derived from IsActive.
                if (_isActive == value) return;
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(DotWidth));
            }
        }

        /// <summary>Active dot becomes a short pill.</summary>
        public double DotWidth => _isActive ? 26 : 9;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
