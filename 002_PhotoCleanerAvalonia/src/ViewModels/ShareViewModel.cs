/*
 * Drives the share dialog: one tile view model per share channel, plus the state for copying the
 * download link, launching a channel and saving the QR image. The QR image is rendered once in the
 * constructor and may be null, which disables its preview and download. Each user action ends in
 * Flash. Flash records a done id, lights the check on the matching tile, shows a toast and starts
 * a delayed hide. A version counter ensures that only the latest toast's timer clears that state,
 * and the clearing is marshalled onto the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PhotoCleaner.Avalonia.Models;
using PhotoCleaner.Avalonia.Services;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>
    /// Share channel tile presented in the UI.
    /// </summary>
    public class ShareChannelItemViewModel : BaseViewModel
    {
        private readonly ShareChannel _channel;
        /// <summary>
        /// _logoResolved records that a parse was attempted, so a logo that parsed to null or
        /// failed is not parsed again on every read.
        /// </summary>
        private Geometry? _logo;
        private bool _logoResolved;
        private bool _isDone;

        public ShareChannelItemViewModel(ShareChannel channel)
        {
            _channel = channel;
            BadgeBrush = CreateBadgeBrush(channel);
            // Name and Hint read localized strings, so any change on the localization manager
            // re-announces them.
            // The handler holds the tile weakly and removes itself once the tile is gone.
            var weakSelf = new WeakReference<ShareChannelItemViewModel>(this);
            PropertyChangedEventHandler? handler = null;
            handler = (_, _) =>
            {
                if (weakSelf.TryGetTarget(out var self))
                {
                    self.OnPropertyChanged(nameof(Name));
                    self.OnPropertyChanged(nameof(Hint));
                }
                else
                {
                    LocalizationManager.Instance.PropertyChanged -= handler;
                }
            };
            LocalizationManager.Instance.PropertyChanged += handler;
        }

        public ShareChannel Channel => _channel;
        public string Id => _channel.Id;
        /// <summary>
        /// A channel with no name shows the Loc.ShareEmail text.
        /// </summary>
        public string Name => _channel.Name ?? Loc.ShareEmail;
        public string Hint => _channel.PreFilled ? Loc.SharePrefill : Loc.SharePaste;
        public int Row => _channel.Row;
        public int Column => _channel.Column;
        public IBrush BadgeBrush { get; }

        /// <summary>
        /// Brand glyph, parsed lazily on first use. A malformed path must not take the whole
        /// share screen down, so any failure simply leaves no logo.
        /// </summary>
        public Geometry? Logo
        {
            get
            {
                if (!_logoResolved)
                {
                    // The flag is set before parsing, so a parse that throws is also treated as
                    // resolved.
                    _logoResolved = true;
                    // A null or empty LogoPath gives no logo, and no parse is attempted.
                    try { _logo = _channel.LogoPath is { Length: > 0 } d ? StreamGeometry.Parse(d) : null; }
                    catch { _logo = null; }
                }
                return _logo;
            }
        }

        public bool HasLogo => Logo is not null;
        public string? Monogram => _channel.Monogram;
        public bool HasMonogram => _channel.Monogram is not null;
        public bool IsMailChannel => _channel.IsMail;

        /// <summary>True briefly right after this channel was used; drives the green check.</summary>
        public bool IsDone
        {
            get => _isDone;
            set => SetProperty(ref _isDone, value);
        }

        /// <summary>
        /// Chooses the badge fill from BadgeStyle: one of two fixed diagonal gradients, or a solid
        /// brush from BadgeColor for every other style. Color.Parse throws on text it cannot read,
        /// and because this runs in the constructor, that exception leaves the tile unbuilt.
        /// </summary>
        private static IBrush CreateBadgeBrush(ShareChannel channel)
        {
            switch (channel.BadgeStyle)
            {
                case ShareBadgeStyle.InstagramGradient:
                    // Runs from the bottom-left corner to the top-right, in relative units so it
                    // scales with the badge.
                    return new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Color.Parse("#F58529"), 0.0),
                            new GradientStop(Color.Parse("#DD2A7B"), 0.45),
                            new GradientStop(Color.Parse("#8134AF"), 0.75),
                            new GradientStop(Color.Parse("#515BD4"), 1.0),
                        },
                    };
                case ShareBadgeStyle.BrandGradient:
                    // Runs from the top-left corner to the bottom-right.
                    return new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Color.Parse("#FF7E5F"), 0.0),
                            new GradientStop(Color.Parse("#EC4899"), 0.36),
                            new GradientStop(Color.Parse("#A855F7"), 0.68),
                            new GradientStop(Color.Parse("#7C3AED"), 1.0),
                        },
                    };
                default:
                    return new SolidColorBrush(Color.Parse(channel.BadgeColor));
            }
        }
    }

    /// <summary>
    /// Presentation state for the share dialog: link, native channels, QR.
    /// </summary>
    public class ShareViewModel : BaseViewModel
    {
        /// <summary>
        /// How long a toast and its done marker stay up, and the pause between flashing a channel's
        /// toast and launching that channel.
        /// </summary>
        private static readonly TimeSpan ToastDuration = TimeSpan.FromMilliseconds(2800);
        private static readonly TimeSpan ChannelOpenDelay = TimeSpan.FromMilliseconds(450);
        /// <summary>
        /// Done ids for the two non-channel actions. Flash compares them against _doneId and
        /// against each tile's Id.
        /// </summary>
        private const string DoneLinkId = "link";
        private const string DoneQrId = "qr";
        private const string SuggestedQrFileName = "selletix-qr.png";

        private readonly IClipboardService _clipboardService;
        private readonly IUriLauncher _uriLauncher;
        private readonly IDialogService _dialogService;
        private readonly ILogger<ShareViewModel> _logger;
        private readonly ShareQrImage? _qrImage;
        /// <summary>
        /// Incremented by every Flash; a pending hide acts only when the value it captured is still
        /// current.
        /// </summary>
        private int _toastVersion;
        private ICommand? _copyLinkCommand;
        private ICommand? _shareChannelCommand;
        private ICommand? _downloadQrCommand;
        private string? _toastText;
        private string? _doneId;

        public ShareViewModel(
            IClipboardService clipboardService,
            IUriLauncher uriLauncher,
            IDialogService dialogService,
            IShareQrImageService qrImageService,
            ILogger<ShareViewModel> logger)
        {
            _clipboardService = clipboardService;
            _uriLauncher = uriLauncher;
            _dialogService = dialogService;
            _logger = logger;
            // A failed render leaves _qrImage null, so IsQrError turns true, QrMeta is empty and
            // DownloadQrAsync does nothing.
            _qrImage = TryRenderQr(qrImageService, _logger);
            Channels = CreateChannels();
        }

        public ObservableCollection<ShareChannelItemViewModel> Channels { get; }
        public string LinkUrl => ShareChannels.DownloadLink("LK");
        public Bitmap? QrPreview => _qrImage?.Preview;
        public bool IsQrAvailable => _qrImage is not null;
        public bool IsQrError => _qrImage is null;
        /// <summary>
        /// Fills the {w} and {h} placeholders of the localized template. For example, a 256 by 256
        /// image with "{w}×{h}" gives "256×256".
        /// </summary>
        public string QrMeta => _qrImage is null
            ? string.Empty
            : Loc.ShareQrMeta
                .Replace("{w}", _qrImage.Width.ToString())
                .Replace("{h}", _qrImage.Height.ToString());

        public string? ToastText
        {
            get => _toastText;
            private set
            {
                if (SetProperty(ref _toastText, value))
                    OnPropertyChanged(nameof(HasToast));
            }
        }

        public bool HasToast => !string.IsNullOrEmpty(_toastText);
        public bool IsLinkDone => _doneId == DoneLinkId;

        /// <summary>The localized label of the copy-link button.</summary>
        public string CopyButtonLabel => IsLinkDone ? Loc.ShareCopied : Loc.ShareCopy;

        public ICommand CopyLinkCommand => _copyLinkCommand ??= new AsyncRelayCommand(CopyLinkAsync);
        public ICommand ShareChannelCommand => _shareChannelCommand ??= new AsyncRelayCommand<ShareChannelItemViewModel?>(ShareChannelAsync);
        public ICommand DownloadQrCommand => _downloadQrCommand ??= new AsyncRelayCommand(DownloadQrAsync);

        private async Task CopyLinkAsync()
        {
            var copied = await _clipboardService.TrySetTextAsync(LinkUrl);
            // Both outcomes flash with the link's done id; only the message tells success from
            // failure.
            Flash(copied ? Loc.ShareToastCopied : Loc.ShareToastFail, DoneLinkId);
        }

        private async Task ShareChannelAsync(ShareChannelItemViewModel? item)
        {
            if (item is null)
                return;

            // The link is built from this channel's own Src rather than taken from LinkUrl.
            var downloadLink = ShareChannels.DownloadLink(item.Channel.Src);
            var openUrl = item.Channel.BuildOpenUrl(downloadLink, Loc.ShareMsg, Loc.ShareSubject);

            // Put the download link on the clipboard first, so channels that cannot carry
            // a prefilled link leave it ready to paste.
            var copied = await _clipboardService.TrySetTextAsync(downloadLink);
            // If the copy fails, the failure message is shown. Otherwise PreFilled picks the open
            // or paste message, and {name} becomes the tile's display name.
            Flash(copied
                ? (item.Channel.PreFilled ? Loc.ShareToastOpen : Loc.ShareToastPaste).Replace("{name}", item.Name)
                : Loc.ShareToastFail, item.Id);

            // The toast and check are already set when this pause starts, so they appear before
            // the channel is launched.
            await Task.Delay(ChannelOpenDelay);

            try
            {
                // new Uri throws on a malformed URL. That exception and any launcher failure are
                // only logged, and the toast already shown is left as it is.
                await _uriLauncher.OpenAsync(new Uri(openUrl));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to open share channel {Channel}", item.Id);
            }
        }

        private async Task DownloadQrAsync()
        {
            if (_qrImage is null)
                return;

            try
            {
                // await using disposes the stream after the write. A null stream ends the action
                // with no toast.
                await using var stream = await _dialogService.OpenSaveFileStreamAsync(SuggestedQrFileName);
                if (stream is null)
                    return;

                // The success toast follows the write, so a failed open or write is only logged
                // and never flashes.
                await stream.WriteAsync(_qrImage.PngBytes);
                Flash(Loc.ShareQrOk, DoneQrId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save the share QR image");
            }
        }

        private void Flash(string message, string doneId)
        {
            // The captured version identifies this toast to its own hide timer.
            var version = ++_toastVersion;
            _doneId = doneId;
            // Every tile is updated, so only a tile whose Id matches shows the check. The link and
            // QR ids light a tile only if a channel shares that id.
            foreach (var item in Channels)
                item.IsDone = item.Id == doneId;
            ToastText = message;
            OnPropertyChanged(nameof(IsLinkDone));
            OnPropertyChanged(nameof(CopyButtonLabel));
            // Fire-and-forget: the hide runs on its own, and Flash returns at once.
            _ = HideToastLaterAsync(version);
        }

        private async Task HideToastLaterAsync(int version)
        {
            await Task.Delay(ToastDuration);
            // Checked once after the delay, so a superseded timer does not post anything.
            if (version != _toastVersion)
                return;

            // A newer toast may have started before this runs; the version check then leaves it alone.
            PostToUiThread(() =>
            {
                if (version != _toastVersion)
                    return;

                _doneId = null;
                foreach (var item in Channels)
                    item.IsDone = false;
                ToastText = null;
                OnPropertyChanged(nameof(IsLinkDone));
                OnPropertyChanged(nameof(CopyButtonLabel));
            });
        }

        private static void PostToUiThread(Action action)
        {
            // Runs the action inline when already on the UI thread; otherwise queues it there.
            if (Dispatcher.UIThread.CheckAccess())
                action();
            else
                Dispatcher.UIThread.Post(action);
        }

        /// <summary>
        /// One tile per entry of ShareChannels.All, in that order.
        /// </summary>
        private static ObservableCollection<ShareChannelItemViewModel> CreateChannels()
            => new(ShareChannels.All.Select(channel => new ShareChannelItemViewModel(channel)));

        private static ShareQrImage? TryRenderQr(IShareQrImageService service, ILogger logger)
        {
            try
            {
                return service.Render();
            }
            catch (Exception ex)
            {
                // Any rendering exception is logged and turned into null, so the dialog still
                // opens without a QR code.
                logger.LogError(ex, "Failed to render the share QR image");
                return null;
            }
        }
    }
}
