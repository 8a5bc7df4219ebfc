/*
 * Backs the settings screen with properties that save each change the moment it happens. The
 * constructor reads the application settings once and copies them into backing fields, falling
 * back to defaults when none are returned. After that, every setter that sees a real change
 * fetches the current settings from the config service, updates its one field and saves the whole
 * object. The radio-style boolean properties and the string-parameter commands are thin adapters
 * that route into the same enum setters. The libraries-root commands go through the private
 * MobileLibrariesRoot setter, so every path ends in the same read-update-save step.
 */
using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using PhotoCleaner.Avalonia.Services;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Services;

namespace PhotoCleaner.Avalonia.ViewModels
{
    /// <summary>
    /// ViewModel for the application settings screen.
    /// Manages duplicate handling, copy verification, media filtering,
    /// and other processing options, persisting changes to <see cref="IDirectoryConfigService"/>.
    /// </summary>
    public class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared by every setter. Each save reads fresh settings from here rather than keeping a
        /// copy, so fields this view model does not manage are written back as the service returned
        /// them.
        /// </summary>
        private readonly IDirectoryConfigService _configService;
        private DuplicateHandling         _handleDuplicates;
        private CopyVerificationLevel     _copyVerification;
        private bool                      _generateReports;
        private bool                      _useParallelProcessing;
        private ImportMediaFilter         _importMediaFilter;
        private bool                      _removeFromDisk;
        private string?                   _mobileLibrariesRoot;

        public DuplicateHandling HandleDuplicates
        {
            get => _handleDuplicates;
            set
            {
                // SetProperty returns false when the value is unchanged, so re-selecting the
                // current option causes no read and no save.
                if (SetProperty(ref _handleDuplicates, value))
                {
                    var s = _configService.GetApplicationSettings();
                    s.HandleDuplicates = value;
                    _configService.SaveApplicationSettings(s);
                    OnPropertyChanged(nameof(DuplicateAsk));
                    OnPropertyChanged(nameof(DuplicateSkip));
                    OnPropertyChanged(nameof(DuplicateOverwrite));
                }
            }
        }

        public CopyVerificationLevel CopyVerification
        {
            get => _copyVerification;
            set
            {
                if (SetProperty(ref _copyVerification, value))
                {
                    var s = _configService.GetApplicationSettings();
                    s.CopyVerification = value;
                    _configService.SaveApplicationSettings(s);
                    OnPropertyChanged(nameof(VerifySize));
                    OnPropertyChanged(nameof(VerifyFull));
                }
            }
        }

        public bool GenerateReports
        {
            get => _generateReports;
            set
            {
                if (SetProperty(ref _generateReports, value))
                {
                    var s = _configService.GetApplicationSettings();
                    s.GenerateReports = value;
                    _configService.SaveApplicationSettings(s);
                }
            }
        }

        public bool UseParallelProcessing
        {
            get => _useParallelProcessing;
            set
            {
                if (SetProperty(ref _useParallelProcessing, value))
                {
                    var s = _configService.GetApplicationSettings();
                    s.UseParallelProcessing = value;
                    _configService.SaveApplicationSettings(s);
                }
            }
        }

        public ImportMediaFilter ImportMediaFilter
        {
            get => _importMediaFilter;
            set
            {
                if (SetProperty(ref _importMediaFilter, value))
                {
                    var s = _configService.GetApplicationSettings();
                    s.ImportMediaFilter = value;
                    _configService.SaveApplicationSettings(s);
                }
            }
        }

        public bool RemoveFromDisk
        {
            get => _removeFromDisk;
            set
            {
                if (SetProperty(ref _removeFromDisk, value))
                {
                    var s = _configService.GetApplicationSettings();
                    s.RemoveFromDisk = value;
                    _configService.SaveApplicationSettings(s);
                }
            }
        }

        /// <summary>
        /// The three filter flags act as one radio group over ImportMediaFilter. Setting one to
        /// true selects its value, and setting one to false is ignored, so unchecking a radio
        /// button never clears the filter. For example, FilterVideo = true stores Video, after
        /// which FilterAll and FilterPhoto read false.
        /// </summary>
        public bool FilterAll
        {
            get => ImportMediaFilter == ImportMediaFilter.All;
            set { if (value) ImportMediaFilter = ImportMediaFilter.All; }
        }

        public bool FilterPhoto
        {
            get => ImportMediaFilter == ImportMediaFilter.Photo;
            set { if (value) ImportMediaFilter = ImportMediaFilter.Photo; }
        }

        public bool FilterVideo
        {
            get => ImportMediaFilter == ImportMediaFilter.Video;
            set { if (value) ImportMediaFilter = ImportMediaFilter.Video; }
        }

        public ICommand UpdateDuplicateHandlingCommand { get; }
        public ICommand UpdateCopyVerificationCommand { get; }

        /// <summary>
        /// Same radio-group pattern for duplicate handling. These setters go through
        /// HandleDuplicates, so a choice made here is saved exactly like one made through
        /// UpdateDuplicateHandlingCommand.
        /// </summary>
        public bool DuplicateAsk
        {
            get => HandleDuplicates == DuplicateHandling.Ask;
            set { if (value) HandleDuplicates = DuplicateHandling.Ask; }
        }

        public bool DuplicateSkip
        {
            get => HandleDuplicates == DuplicateHandling.Skip;
            set { if (value) HandleDuplicates = DuplicateHandling.Skip; }
        }

        public bool DuplicateOverwrite
        {
            get => HandleDuplicates == DuplicateHandling.Overwrite;
            set { if (value) HandleDuplicates = DuplicateHandling.Overwrite; }
        }

        /// <summary>
        /// Only the Size and Full levels have flags here; when CopyVerification holds any other
        /// level, both read false.
        /// </summary>
        public bool VerifySize
        {
            get => CopyVerification == CopyVerificationLevel.SizeOnly;
            set { if (value) CopyVerification = CopyVerificationLevel.SizeOnly; }
        }

        public bool VerifyFull
        {
            get => CopyVerification == CopyVerificationLevel.Full;
            set { if (value) CopyVerification = CopyVerificationLevel.Full; }
        }

        /// <summary>
        /// Root directory containing the organized mobile libraries ("per device" libraries).
        /// Null/empty when unset.
        /// Persisted immediately to AppSettings.MobileLibrariesRootDirectory.
        /// </summary>
        public string? MobileLibrariesRoot
        {
            get => _mobileLibrariesRoot;
            // Private, so the root changes only through the pick and clear commands.
            private set
            {
                if (SetProperty(ref _mobileLibrariesRoot, value))
                {
                    var s = _configService.GetApplicationSettings();
                    s.MobileLibrariesRootDirectory = value;
                    _configService.SaveApplicationSettings(s);
                    // Both derived properties read _mobileLibrariesRoot, so they are re-announced
                    // after the stored value changes. A whitespace-only root counts as unset and
                    // displays the Loc.SetMobLibNone text.
                    OnPropertyChanged(nameof(HasMobileLibrariesRoot));
                    OnPropertyChanged(nameof(MobileLibrariesRootDisplay));
                }
            }
        }

        /// <summary>True when a mobile-libraries root is configured.</summary>
        public bool HasMobileLibrariesRoot => !string.IsNullOrWhiteSpace(_mobileLibrariesRoot);

        /// <summary>
        /// The path to display: the configured root, or a localized "none" placeholder when
        /// unset.
        /// </summary>
        public string MobileLibrariesRootDisplay =>
            HasMobileLibrariesRoot ? _mobileLibrariesRoot! : Loc.SetMobLibNone;

        public ICommand PickMobileLibrariesRootCommand { get; }
        public ICommand ClearMobileLibrariesRootCommand { get; }

        /// <param name="configService">Source of truth for persisted application settings.</param>
        /// <param name="dialogService">Opens the native folder picker for the libraries root.</param>
        public SettingsViewModel(IDirectoryConfigService configService, IDialogService dialogService)
        {
            _configService = configService;

            // Read once here. The null-conditional accesses below treat a null result as "no saved
            // settings" and use the defaults.
            var config = _configService.GetApplicationSettings();

            // Written to the field rather than the property, so loading does not trigger a save or
            // change notifications.
            _mobileLibrariesRoot = config?.MobileLibrariesRootDirectory;

            PickMobileLibrariesRootCommand = new AsyncRelayCommand(async () =>
            {
                var path = await dialogService.BrowseFolderAsync(Loc.MobLibRootPickTitle);
                // An empty or whitespace result from the folder dialog leaves the current root,
                // and its saved value, unchanged.
                if (!string.IsNullOrWhiteSpace(path))
                    MobileLibrariesRoot = path;
            });

            // Clearing stores null, which is saved as the root and makes the display fall back to
            // the placeholder text.
            ClearMobileLibrariesRootCommand = new RelayCommand(() => MobileLibrariesRoot = null);

            // These defaults apply when no settings are returned: Skip, Size verification, reports
            // on, parallel processing off, all media and no removal from disk. Like the root,
            // these fields bypass the setters, so construction saves nothing.
            _handleDuplicates     = config?.HandleDuplicates        ?? DuplicateHandling.Skip;
            _copyVerification     = config?.CopyVerification        ?? CopyVerificationLevel.SizeOnly;
            _generateReports      = config?.GenerateReports         ?? true;
            _useParallelProcessing = config?.UseParallelProcessing  ?? false;
            _importMediaFilter    = config?.ImportMediaFilter       ?? ImportMediaFilter.All;
            _removeFromDisk       = config?.RemoveFromDisk          ?? false;

            UpdateDuplicateHandlingCommand = new RelayCommand<string>(param =>
            {
                // The parameter is an enum member name; for example, "Overwrite" becomes
                // DuplicateHandling.Overwrite. Text that does not parse, including null, is
                // ignored and nothing is saved.
                if (Enum.TryParse<DuplicateHandling>(param, out var parsed))
                    HandleDuplicates = parsed;
            });

            UpdateCopyVerificationCommand = new RelayCommand<string>(param =>
            {
                // Same parsing rule for verification levels; for example, "Full" selects
                // CopyVerificationLevel.Full.
                if (Enum.TryParse<CopyVerificationLevel>(param, out var parsed))
                    CopyVerification = parsed;
            });
        }
    }
}
