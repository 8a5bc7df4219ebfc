/*
 * Keeps one filmstrip tile's photo activated on the owning library view model while the tile shows
 * it. Data context, owner and attachment changes all feed ReplacePhoto, which deactivates the
 * previous photo before activating the next, and detaching deactivates it.
 */
using PhotoCleaner.Avalonia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using System.Linq;

namespace PhotoCleaner.Avalonia.Controls;

public partial class LibraryFilmstripItemControl : UserControl
{
    public static readonly StyledProperty<LibraryViewModel?> OwnerProperty =
        AvaloniaProperty.Register<LibraryFilmstripItemControl, LibraryViewModel?>(
            nameof(Owner)
        );

    private LibraryPhotoViewModel? _photo;
    /// <summary>
    /// True once the current photo was activated on Owner, so deactivation is sent only for photos
    /// that were activated.
    /// </summary>
    private bool _active;
    private LibraryViewModel? _activeOwner;

    static LibraryFilmstripItemControl() =>
        OwnerProperty.Changed.AddClassHandler<LibraryFilmstripItemControl>(
            (control, _) => control.Reactivate()
        );

    public LibraryFilmstripItemControl()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Reactivate();
        AttachedToVisualTree += (_, _) =>
        {
            // Without a bound Owner, the nearest ancestor UserControl whose DataContext is a
            // LibraryViewModel is used.
            Owner ??= this.GetVisualAncestors()
                .OfType<UserControl>()
                .Select(control => control.DataContext)
                .OfType<LibraryViewModel>()
                .FirstOrDefault();
            Reactivate();
        };
        DetachedFromVisualTree += (_, _) => ReplacePhoto(null);
    }

    public LibraryViewModel? Owner
    {
        get => GetValue(OwnerProperty);
        set => SetValue(OwnerProperty, value);
    }

    private void Reactivate() =>
        ReplacePhoto(DataContext as LibraryPhotoViewModel);

    private void ReplacePhoto(LibraryPhotoViewModel? next)
    {
        if (ReferenceEquals(_photo, next))
        {
            if (_photo != null && _active && !ReferenceEquals(_activeOwner, Owner))
            {
                _activeOwner?.DeactivateFilmstripPhoto(_photo);
                _active = false;
            }
            // The same photo is activated again if it never was, for instance because Owner was
            // null, or if its image is still missing.
            if (_photo != null && Owner != null && (!_active || _photo.Image is null))
            {
                Owner.ActivateFilmstripPhoto(_photo);
                _active = true;
                _activeOwner = Owner;
            }
            return;
        }

        if (_photo != null && _active)
        {
            _activeOwner?.DeactivateFilmstripPhoto(_photo);
            _active = false;
        }

        _photo = next;
        if (_photo != null && Owner != null)
        {
            Owner.ActivateFilmstripPhoto(_photo);
            _active = true;
            _activeOwner = Owner;
        }
    }
}
