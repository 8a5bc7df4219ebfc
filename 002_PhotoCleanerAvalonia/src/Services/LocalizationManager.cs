/*
 * Keeps the active UI locale and turns resource keys into display strings for data-bound views. A
 * single shared instance holds the locale code. Setting the code normalizes it, replaces anything
 * unsupported with English, and raises one change event with no property name, so every bound
 * label is re-read. Each label property calls the private lookup on every read. That lookup takes
 * the active table and, when needed, the English table from a process-wide cache, which is filled
 * lazily from embedded JSON resources. Nothing has to be loaded first: the first read of a label
 * parses the tables it needs.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PhotoCleaner.Avalonia.Models;

namespace PhotoCleaner.Avalonia.Services;

/// <summary>
/// The active UI locale, with its strings read from the embedded
/// Selletix.Locales.{code}.json assets.
/// </summary>
public sealed class LocalizationManager : INotifyPropertyChanged
{
    /// <summary>
    /// The only instance, since the constructor is private. Every view that binds here shares one
    /// active locale and sees the same change event. Handlers added to that event are referenced by
    /// this instance for the life of the process unless they are removed.
    /// </summary>
    public static readonly LocalizationManager Instance = new();

    /// <summary>The locales the app ships.</summary>
    public static IReadOnlyList<AppLanguage> SupportedLanguages { get; } =
    [
        new("en", "English"),
        new("fr", "Français"),
        new("es", "Español"),
        new("it", "Italiano"),
        new("pt", "Português"),
        new("de", "Deutsch"),
    ];

    // Parsed string tables, cached per locale code on first use.
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> StringCache = new();

    /// <summary>
    /// Starts as "en". The setter only ever stores a code listed in SupportedLanguages, so this
    /// field always holds one of the six lowercase codes. IsFrench, LangLabel, LangName and the
    /// Culture switch all compare against those exact lowercase strings.
    /// </summary>
    private string _language = "en";

    /// <summary>
    /// Private, so code outside this class cannot create a second manager with its own separate
    /// locale.
    /// </summary>
    private LocalizationManager() { }

    /// <summary>
    /// Raised only from the Language setter, and only when the stored code actually changes. The
    /// IsFrench setter assigns through Language, so it raises this event too.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The active locale code ("en", "fr", "es", "it", "pt", "de"). Setting an unknown code
    /// falls back to English, and re-setting the same code is a no-op.
    /// </summary>
    public string Language
    {
        // Returns the normalized code, never the raw value that was assigned. After assigning " DE
        // ", this reads "de".
        get => _language;
        // Works in three steps: normalize the input, replace anything unsupported with "en", then
        // store and notify only on a real change. Normalization cannot throw, so any string, null
        // included, is accepted. An exception can only come from a PropertyChanged handler, and by
        // then the new code is already stored.
        set
        {
            // Null becomes an empty string. Surrounding whitespace is then removed and the case is
            // folded with the invariant culture, so " Fr " and "FR" both become "fr" whatever the
            // current thread culture is.
            var code = value?.Trim().ToLowerInvariant() ?? "";
            // Only a whole code matches. "pt-BR", "english" or an empty string match no entry and
            // become "en". This runs before the equality test, so assigning an unknown code while
            // English is active changes nothing and raises no event.
            if (SupportedLanguages.All(l => l.Code != code)) code = "en";
            // Returning here avoids refreshing every binding when the current code is assigned
            // again. For example, with "fr" active, assigning "FR" normalizes to "fr" and stops at
            // this line.
            if (_language == code) return;
            // The field is written before the event is raised, so handlers that read labels while
            // handling it already get the new locale's strings.
            _language = code;
            // null ⇒ every binding refreshes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
    }

    /// <summary>The culture of the active locale ("en-GB", "fr-FR", ...).</summary>
    public CultureInfo Culture => _language switch
    {
        "fr" => CultureInfo.GetCultureInfo("fr-FR"),
        "es" => CultureInfo.GetCultureInfo("es-ES"),
        "it" => CultureInfo.GetCultureInfo("it-IT"),
        "pt" => CultureInfo.GetCultureInfo("pt-PT"),
        "de" => CultureInfo.GetCultureInfo("de-DE"),
        _ => CultureInfo.GetCultureInfo("en-GB"),
    };

    /// <summary>Reading returns whether the active locale is French; setting switches to
    /// French or English.</summary>
    public bool IsFrench
    {
        // True only for "fr". Every other locale reads false, including the non-English ones.
        get => _language == "fr";
        // Setting false selects English whatever was active. With "de" active, assigning false
        // sets Language to "en" and raises the change event. Setting true while French is already
        // active reaches the Language setter and returns without an event.
        set => Language = value ? "fr" : "en";
    }

    /// <summary>
    /// Looks in three places in order: the active table, then the English table, then the key
    /// itself. The English lookup is skipped when English is active, because the first lookup
    /// already searched that table. For example, with "it" active and "navHome" missing from the
    /// Italian table but present in English, the English text comes back; if it is missing from
    /// both, the screen shows "navHome". Results are never stored, so the first read after a
    /// language switch already uses the new table.
    /// </summary>
    private string T(string key) =>
        Strings(_language).TryGetValue(key, out var v) ? v
        : (_language != "en" && Strings("en").TryGetValue(key, out v) ? v : key);

    /// <summary>Look up a string by its locale key. Falls back to English, then to the key
    /// itself if the string is missing.</summary>
    public string Get(string key) => T(key);

    /// <summary>
    /// Returns the parsed table for a locale code and creates it on the first request. When threads
    /// race for the same code, GetOrAdd may run the factory more than once, but only one result is
    /// stored and every caller gets that stored table. A stored table, even an empty one, is kept
    /// for the rest of the process. If the factory throws, nothing is stored and the next call
    /// tries again.
    /// </summary>
    private static Dictionary<string, string> Strings(string code) =>
        StringCache.GetOrAdd(code, static c =>
        {
            // The resource name is built from a fixed prefix and the locale code. A new locale
            // therefore needs a JSON file embedded under exactly that name, with the code in
            // lowercase, or GetManifestResourceStream returns null. The using declaration disposes
            // the stream once deserialization has finished.
            using var stream = typeof(LocalizationManager).Assembly
                .GetManifestResourceStream($"Selletix.Locales.{c}.json");
            // A missing resource and a document that is literally null both give an empty table.
            // That empty table is cached, so every key for that locale falls through to English.
            // The file must be one flat JSON object with string values. A malformed file, or a
            // value that is a number or a nested object, makes Deserialize throw a JsonException
            // out of whichever label read triggered the load.
            return stream is null
                ? []
                : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        });

    /// <summary>Top-bar label — the active locale code in upper case ("EN", "FR", ...).</summary>
    public string LangLabel => _language.ToUpperInvariant();

    // Language picker.
    public string LangPickTitle => T("langPickTitle");
    /// <summary>
    /// Every label property computes its text on each read and keeps no state. That is what lets
    /// the single change event with no property name refresh all of them. Adding a label takes a
    /// property that calls T and a key in the tables. A key missing from every table shows up on
    /// screen as the key text itself.
    /// </summary>
    public string LangPickHint => T("langPickHint");
    public string LangPickWelcome => T("langPickWelcome");
    public string LangPickSubtitle => T("langPickSubtitle");
    public string LangPickContinue => T("langPickContinue");
    public string LangPickDefault => T("langPickDefault");

    // Brand.
    public string AppTagline => T("appTagline");
    /// <summary>Title-bar / window heading: the app name followed by the tagline.</summary>
    public string TitleBarText => "Selletix - " + AppTagline;
    /// <summary>Native name of the active locale ("Français" while French is active, "English"
    /// when English is). Binds to <see cref="Language"/> changes, like <see cref="LangLabel"/>.</summary>
    public string LangName => SupportedLanguages.FirstOrDefault(l => l.Code == _language)?.NativeName ?? "English";
    /// <summary>
    /// Only the names of the theme options are localized here; which theme is applied is not held
    /// in this class.
    /// </summary>
    public string ThemeDark => T("themeDark");
    public string ThemeLight => T("themeLight");
    public string NavTheme => T("navTheme");

    // Sidebar.
    public string NavGroupMain => T("navGroupMain");
    /// <summary>
    /// Most keys are the property name with a lowercase first letter, and the match is exact. The
    /// deserialized dictionary uses the default case-sensitive comparer, so a table entry spelled
    /// "NavGroupData" would not be found by this lookup of "navGroupData".
    /// </summary>
    public string NavGroupData => T("navGroupData");
    public string NavGroupMore => T("navGroupMore");
    public string NavHome => T("navHome");
    public string NavOrganize => T("navOrganize");
    public string NavReport => T("navReport");
    public string NavHistory => T("navHistory");
    public string NavDirectories => T("navDirectories");
    public string NavLibraries => T("navLibraries");
    public string NavMobile => T("navMobile");
    public string NavAgent => T("navAgent");
    public string NavShare => T("navShare");
    public string NavSettings => T("navSettings");
    public string NavAbout => T("navAbout");

    // Dashboard.
    public string NavLibrary => T("navLibrary");
    public string NavRecent => T("navRecent");

    // Messages (notification centre).
    public string NavMessages => T("navMessages");
    /// <summary>
    /// Message-centre keys share the "msg" prefix. The prefix only groups keys inside the tables;
    /// the lookup compares whole strings and gives it no meaning.
    /// </summary>
    public string MsgEyebrow => T("msgEyebrow");
    public string MsgTitle1 => T("msgTitle1");
    public string MsgTitle2 => T("msgTitle2");
    public string MsgSub => T("msgSub");
    public string MsgFilterAll => T("msgFilterAll");
    // Label per message kind.
    public string MsgKindLibrary => T("msgKindLibrary");
    /// <summary>
    /// Each message kind reads its own key. A locale can translate some kinds and leave the others
    /// to the English fallback, and a single list can then show labels in two languages.
    /// </summary>
    public string MsgKindSync => T("msgKindSync");
    public string MsgKindDevice => T("msgKindDevice");
    public string MsgKindUpdate => T("msgKindUpdate");
    public string MsgKindOrganize => T("msgKindOrganize");
    public string MsgKindImport => T("msgKindImport");
    public string MsgKindTrial => T("msgKindTrial");
    public string MsgKindGeneric => T("msgKindGeneric");
    public string MsgFilterUnread => T("msgFilterUnread");
    public string MsgFilterRead => T("msgFilterRead");
    public string MsgMarkAllRead => T("msgMarkAllRead");
    public string MsgClearRead => T("msgClearRead");
    public string MsgClearAll => T("msgClearAll");
    public string MsgClearReadTitle => T("msgClearReadTitle");
    public string MsgClearReadConfirm => T("msgClearReadConfirm");
    public string MsgClearAllTitle => T("msgClearAllTitle");
    public string MsgClearAllConfirm => T("msgClearAllConfirm");
    public string MsgClearReadFilteredConfirm => T("msgClearReadFilteredConfirm");
    public string MsgClearAllFilteredConfirm => T("msgClearAllFilteredConfirm");
    public string MsgDelete => T("msgDelete");
    public string MsgOpenLibrary => T("msgOpenLibrary");
    public string MsgRefresh => T("msgRefresh");
    public string MsgEmpty => T("msgEmpty");
    /// <summary>
    /// The day headings are plain labels. This class holds no dates, so choosing between today,
    /// yesterday and earlier for a given message is done by the code that binds these properties.
    /// </summary>
    public string MsgGroupToday => T("msgGroupToday");
    public string MsgGroupYesterday => T("msgGroupYesterday");
    public string MsgGroupEarlier => T("msgGroupEarlier");
    /// <summary>
    /// "msgOnlineTag" and "msgTagOnline" are two different keys with similar names. Each property
    /// reads only its own key, so editing one table entry leaves the other property's text
    /// unchanged.
    /// </summary>
    public string MsgOnlineTag => T("msgOnlineTag");
    public string MsgTagOnline => T("msgTagOnline");
    public string MsgTagApp => T("msgTagApp");
    /// <summary>
    /// Properties whose names end in Format return the template exactly as it is stored. Nothing in
    /// this class substitutes arguments. The placeholders in each locale's template must therefore
    /// match what the formatting caller supplies, in number and in order, in every table.
    /// </summary>
    public string MsgCheckedFormat => T("msgCheckedFormat");
    public string MsgOnlineUnavailable => T("msgOnlineUnavailable");
    public string MsgOnlineNotConfigured => T("msgOnlineNotConfigured");
    public string MsgOnlineUnauthorized => T("msgOnlineUnauthorized");
    public string MsgOrganizeDoneTitle => T("msgOrganizeDoneTitle");
    public string MsgOrganizeDoneFormat => T("msgOrganizeDoneFormat");
    public string MsgImportDoneTitle => T("msgImportDoneTitle");
    public string MsgImportDoneFormat => T("msgImportDoneFormat");
    public string MsgDeviceTitleFormat => T("msgDeviceTitleFormat");
    public string MsgDeviceBody => T("msgDeviceBody");
    public string MsgPhotosTitleFormat => T("msgPhotosTitleFormat");
    public string MsgPhotosBody => T("msgPhotosBody");
    public string MsgUpdateTitleFormat => T("msgUpdateTitleFormat");
    public string MsgUpdateBody => T("msgUpdateBody");
    public string MsgUnknownDevice => T("msgUnknownDevice");
    public string MsgTrialTitleFormat => T("msgTrialTitleFormat");
    public string MsgTrialBodyFormat => T("msgTrialBodyFormat");
    /// <summary>
    /// Screen headings are split into Title1 and Title2 keys that are translated and looked up
    /// independently. If only one half is missing from a locale, that half alone falls back to
    /// English.
    /// </summary>
    public string HomeEyebrow => T("homeEyebrow");
    public string HomeTitle1 => T("homeTitle1");
    public string HomeTitle2 => T("homeTitle2");
    public string HomeSub => T("homeSub");
    public string HomeCta => T("homeCta");
    public string HomeCta2 => T("homeCta2");
    public string StatPhotos => T("statPhotos");
    public string StatVideos => T("statVideos");
    public string StatTime => T("statTime");
    public string StatYears => T("statYears");
    public string StatDirs => T("statDirs");
    public string HowTitle => T("howTitle");
    /// <summary>
    /// The T and D suffixes pair a step's title with its description. They are separate keys, each
    /// with its own fallback, so a table can translate a step's title and leave its description to
    /// English.
    /// </summary>
    public string How1T => T("how1T");
    public string How1D => T("how1D");
    public string How2T => T("how2T");
    public string How2D => T("how2D");
    public string How3T => T("how3T");
    public string How3D => T("how3D");
    public string How4T => T("how4T");
    public string How4D => T("how4D");

    // Organize.
    public string OrgEyebrow => T("orgEyebrow");
    public string OrgTitle1 => T("orgTitle1");
    public string OrgTitle2 => T("orgTitle2");
    public string OrgSub => T("orgSub");
    public string OrgSource => T("orgSource");
    public string OrgSourceD => T("orgSourceD");
    public string OrgDest => T("orgDest");
    public string OrgDestD => T("orgDestD");
    /// <summary>
    /// Browse and Start read short keys with no screen prefix. Every binding to these properties
    /// shows the same text, so changing either table entry changes every place that uses them.
    /// </summary>
    public string Browse => T("browse");
    public string Start => T("start");
    public string OrgPrevious => T("orgPrevious");
    public string OrgSourceLibrary => T("orgSourceLibrary");
    public string OrgOverlappingEndpoints => T("orgOverlappingEndpoints");
    public string OrgCreateTargetTitle => T("orgCreateTargetTitle");
    public string OrgCreateTargetMessage => T("orgCreateTargetMessage");
    public string OrgCreateTargetErrorTitle => T("orgCreateTargetErrorTitle");
    public string OrgCreateTargetError => T("orgCreateTargetError");
    public string OrgSelectSource => T("orgSelectSource");
    public string OrgSelectTarget => T("orgSelectTarget");

    // Report.
    public string RepEyebrow => T("repEyebrow");
    public string RepTitle1 => T("repTitle1");
    public string RepTitle2 => T("repTitle2");
    public string RepSub => T("repSub");
    public string RepTime => T("repTime");
    public string RepSuccess => T("repSuccess");
    public string RepPhotos => T("repPhotos");
    public string RepVideos => T("repVideos");
    public string RepDupes => T("repDupes");
    public string RepRange => T("repRange");
    public string RepErrors => T("repErrors");
    public string RepDetails => T("repDetails");
    public string RepStartT => T("repStartT");
    public string RepEndT => T("repEndT");
    public string RepSrc => T("repSrc");
    public string RepTgt => T("repTgt");
    public string RepActions => T("repActions");
    public string RepOrgReport => T("repOrgReport");
    public string RepViewDetails => T("repViewDetails");
    public string RepViewHist => T("repViewHist");

    // History.
    public string HistEyebrow => T("histEyebrow");
    public string HistTitle1 => T("histTitle1");
    public string HistTitle2 => T("histTitle2");
    public string HistSub => T("histSub");
    public string HistList => T("histList");
    public string HistTotal => T("histTotal");
    public string HistSuccess => T("histSuccess");
    public string HistPhotos => T("histPhotos");
    public string HistVideos => T("histVideos");
    public string HistYears => T("histYears");
    /// <summary>
    /// Source and Target, like Photos and Videos further down, read unprefixed keys shared by every
    /// binding to those properties. They are separate from the screen-specific source and target
    /// keys such as "repSrc" and "orgSource".
    /// </summary>
    public string Source => T("source");
    public string Target => T("target");
    public string HistDelete => T("histDelete");
    public string HistOpen => T("histOpen");
    public string HistMore => T("histMore");

    // Directories.
    public string DirEyebrow => T("dirEyebrow");
    public string DirTitle1 => T("dirTitle1");
    public string DirTitle2 => T("dirTitle2");
    public string DirSub => T("dirSub");
    public string DirCount => T("dirCount");
    public string DirPhotos => T("dirPhotos");
    public string DirVideos => T("dirVideos");
    public string DirPath => T("dirPath");
    public string DirTotPhotos => T("dirTotPhotos");
    public string DirRange => T("dirRange");
    public string OpenDirectory => T("openDirectory");
    public string Photos => T("photos");
    public string Videos => T("videos");

    // Mobile.
    public string MobEyebrow => T("mobEyebrow");
    public string MobTitle1 => T("mobTitle1");
    public string MobTitle2 => T("mobTitle2");
    public string MobSub => T("mobSub");
    public string MobScan => T("mobScan");
    public string MobScanD => T("mobScanD");
    public string MobGetApp => T("mobGetApp");
    public string MobGetAppD => T("mobGetAppD");
    public string MobNetPublicWarn => T("mobNetPublicWarn");
    public string MobNetVpnWarn => T("mobNetVpnWarn");
    public string MobNetFix => T("mobNetFix");
    public string MobStatus => T("mobStatus");
    public string MobStepsT => T("mobStepsT");
    public string MobStep1T => T("mobStep1T");
    public string MobStep1D => T("mobStep1D");
    public string MobStep2T => T("mobStep2T");
    public string MobStep2D => T("mobStep2D");
    public string MobStep3T => T("mobStep3T");
    public string MobStep3D => T("mobStep3D");
    public string MobStep4T => T("mobStep4T");
    public string MobStep4D => T("mobStep4D");

    // Mobile — device pairing flow.
    public string MobEnterCodeTitle => T("mobEnterCodeTitle");
    public string MobEnterCodeMessage => T("mobEnterCodeMessage");
    public string MobSelectPhotosTitle => T("mobSelectPhotosTitle");
    public string MobSelectPhotosMessage => T("mobSelectPhotosMessage");
    public string MobYourDevice => T("mobYourDevice");
    public string MobStart => T("mobStart");
    public string MobClose => T("mobClose");
    /// <summary>
    /// The pairing flow has its own yes and no keys rather than shared button keys, so a table can
    /// word these answers differently from other dialogs.
    /// </summary>
    public string MobYes => T("mobYes");
    public string MobNo => T("mobNo");
    public string MobNewDeviceTitle => T("mobNewDeviceTitle");
    public string MobNewDeviceMessage => T("mobNewDeviceMessage");
    public string MobNewOrReplaceTitle => T("mobNewOrReplaceTitle");
    public string MobNewOrReplaceMessage => T("mobNewOrReplaceMessage");
    public string MobNewDeviceOption => T("mobNewDeviceOption");
    public string MobDeviceNameLabel => T("mobDeviceNameLabel");
    public string MobDeviceIdentityConfirm => T("mobDeviceIdentityConfirm");
    public string MobReplaceConfirmTitle => T("mobReplaceConfirmTitle");
    public string MobReplaceConfirmMessage => T("mobReplaceConfirmMessage");
    public string MobForget => T("mobForget");
    public string MobForgetTitle => T("mobForgetTitle");
    public string MobForgetMessage => T("mobForgetMessage");
    public string MobDevices => T("mobDevices");
    public string MobDevicesD => T("mobDevicesD");
    public string MobRename => T("mobRename");
    public string MobSynced => T("mobSynced");
    public string MobLastSync => T("mobLastSync");
    public string MobSyncNow => T("mobSyncNow");
    public string MobTarget => T("mobTarget");
    public string MobTargetD => T("mobTargetD");
    public string MobTargetInvalid => T("mobTargetInvalid");
    public string MobTargetTemp => T("mobTargetTemp");

    // Sync (mobile import).
    public string SyncEyebrow => T("syncEyebrow");
    public string SyncTitle1 => T("syncTitle1");
    public string SyncTitle2 => T("syncTitle2");
    public string SyncSubFormat => T("syncSubFormat");
    public string SyncOf => T("syncOf");
    public string SyncPhotosLc => T("syncPhotosLc");
    public string SyncSpeedPh => T("syncSpeedPh");
    public string SyncSpeedMb => T("syncSpeedMb");
    public string SyncRecent => T("syncRecent");
    public string SyncStop => T("syncStop");
    public string SyncRemaining => T("syncRemaining");

    // Share.
    public string ShareEyebrow => T("shareEyebrow");
    public string ShareTitle1 => T("shareTitle1");
    public string ShareTitle2 => T("shareTitle2");
    public string ShareSub => T("shareSub");
    public string ShareLinkT => T("shareLinkT");
    public string ShareLinkD => T("shareLinkD");
    public string ShareCopy => T("shareCopy");
    public string ShareCopied => T("shareCopied");
    public string ShareOnT => T("shareOnT");
    public string ShareOnD => T("shareOnD");
    public string SharePrefill => T("sharePrefill");
    public string SharePaste => T("sharePaste");
    public string ShareEmail => T("shareEmail");
    public string ShareMsg => T("shareMsg");
    public string ShareSubject => T("shareSubject");
    public string ShareToastCopied => T("shareToastCopied");
    public string ShareToastFail => T("shareToastFail");
    public string ShareToastOpen => T("shareToastOpen");
    public string ShareToastPaste => T("shareToastPaste");
    public string ShareQrT => T("shareQrT");
    public string ShareQrD => T("shareQrD");
    public string ShareQrDl => T("shareQrDl");
    public string ShareQrMeta => T("shareQrMeta");
    public string ShareQrOk => T("shareQrOk");
    public string ShareQrErr => T("shareQrErr");
    public string ShareQrAlt => T("shareQrAlt");

    // Settings.
    public string SetEyebrow => T("setEyebrow");
    public string SetTitle => T("setTitle");
    public string SetSub => T("setSub");
    public string SetDupe => T("setDupe");
    public string SetDupeD => T("setDupeD");
    public string DupeAsk => T("dupeAsk");
    public string DupeOver => T("dupeOver");
    public string DupeSkip => T("dupeSkip");
    public string SetVerify => T("setVerify");
    public string SetVerifyD => T("setVerifyD");
    public string VerSize => T("verSize");
    public string VerSizeD => T("verSizeD");
    public string VerFull => T("verFull");
    public string VerFullD => T("verFullD");
    public string SetRun => T("setRun");
    public string SetRunD => T("setRunD");
    /// <summary>
    /// These mobile-library keys use a "mob" prefix although they sit among the settings labels.
    /// The section comments only group properties in the source; the lookup depends on nothing but
    /// the key string.
    /// </summary>
    public string MobLibRootAskTitle => T("mobLibRootAskTitle");
    public string MobLibRootAskMessage => T("mobLibRootAskMessage");
    public string MobLibRootPickTitle => T("mobLibRootPickTitle");
    public string MobLibCreatedTitle => T("mobLibCreatedTitle");
    public string MobLibCreatedMessage => T("mobLibCreatedMessage");
    public string SetMobLib => T("setMobLib");
    public string SetMobLibD => T("setMobLibD");
    public string SetMobLibNone => T("setMobLibNone");
    public string SetMobLibPick => T("setMobLibPick");
    public string SetMobLibClear => T("setMobLibClear");
    public string SetDel => T("setDel");
    public string SetDelD => T("setDelD");
    public string SetDelDisk => T("setDelDisk");
    public string SetDelDiskD => T("setDelDiskD");
    public string RunReports => T("runReports");
    public string RunReportsD => T("runReportsD");
    public string RunParallel => T("runParallel");
    public string RunParallelD => T("runParallelD");

    // About.
    public string AboutApp => "Selletix Photo Organizer";
    /// <summary>
    /// The app name just above is a literal, so it reads the same in every locale and needs no
    /// table entry. The rest of the About labels go through the lookup.
    /// </summary>
    public string AboutDesc => T("aboutDesc");
    public string AboutCompany => T("aboutCompany");
    public string AboutPublisher => T("aboutPublisher");
    public string AboutContact => T("aboutContact");
    public string AboutCopyright => T("aboutCopyright");
    public string AboutFeatures => T("aboutFeatures");
    /// <summary>
    /// The feature list is seven fixed properties. Nothing enumerates keys, so showing an eighth
    /// feature needs a new property here, a new key in the tables, and a binding to it.
    /// </summary>
    public string Feat1 => T("feat1");
    public string Feat2 => T("feat2");
    public string Feat3 => T("feat3");
    public string Feat4 => T("feat4");
    public string Feat5 => T("feat5");
    public string Feat6 => T("feat6");
    public string Feat7 => T("feat7");
    public string AboutUpdates => T("aboutUpdates");
    public string AboutUpdatesD => T("aboutUpdatesD");
    public string AboutCheck => T("aboutCheck");
    public string AboutUpdate => T("aboutUpdate");

    // Plans and licence.
    public string TierFree => T("tierFree");
    public string TierPro => T("tierPro");
    public string TierExpert => T("tierExpert");
    public string TierBusiness => T("tierBusiness");
    public string TierTrial => T("tierTrial");
    public string AboutTrialDaysFormat => T("aboutTrialDaysFormat");
    public string LicTitle => T("licTitle");
    public string LicDesc => T("licDesc");
    public string LicCurrentPlan => T("licCurrentPlan");
    public string LicTrialNote => T("licTrialNote");
    public string LicKeyLabel => T("licKeyLabel");
    public string LicKeyHint => T("licKeyHint");
    public string LicChangeHint => T("licChangeHint");
    public string LicActivate => T("licActivate");
    public string LicActivating => T("licActivating");
    public string LicBuyTitle => T("licBuyTitle");
    public string LicChangeTitle => T("licChangeTitle");
    public string LicBuyDesc => T("licBuyDesc");
    public string LicBuyPro => T("licBuyPro");
    public string LicBuyExpert => T("licBuyExpert");
    public string LicUpgradeExpert => T("licUpgradeExpert");
    public string LicComparePlans => T("licComparePlans");
    public string LicOkActivatedFormat => T("licOkActivatedFormat");
    public string LicOkAlready => T("licOkAlready");
    /// <summary>
    /// Each activation outcome has its own key. This class only supplies the texts; the code that
    /// reads them chooses which outcome to show.
    /// </summary>
    public string LicErrInvalid => T("licErrInvalid");
    public string LicErrNotFound => T("licErrNotFound");
    public string LicErrElsewhere => T("licErrElsewhere");
    public string LicErrRevoked => T("licErrRevoked");
    public string LicErrNotRegistered => T("licErrNotRegistered");
    public string LicErrUnavailable => T("licErrUnavailable");

    // Offers.
    public string OffTitle => T("offTitle");
    public string OffUntilFormat => T("offUntilFormat");
    public string OffCode => T("offCode");
    public string OffCodeHint => T("offCodeHint");
    public string OffDetails => T("offDetails");
    public string OffGet => T("offGet");
    public string OffAutoApplied => T("offAutoApplied");

    // Updates.
    public string UpdateLater => T("updateLater");
    public string UpdateNow => T("updateNow");

    // Organize run.
    public string OrganizeCancel => T("organizeCancel");
    public string OrganizePause => T("organizePause");
    public string OrganizeResume => T("organizeResume");
    public string OrganizeProcessing => T("organizeProcessing");
    public string OrganizeDiscovery => T("organizeDiscovery");
    public string OrganizeAnalyze => T("organizeAnalyze");
    public string OrganizeOrganize => T("organizeOrganize");
    /// <summary>
    /// From here down to SyncFeedDupe, the key carries an "org" prefix that the property name
    /// lacks; for example, SyncSourceEyebrow reads "orgSyncSourceEyebrow". Keys are written out in
    /// full rather than derived from property names, so renaming a key means editing the string on
    /// its line.
    /// </summary>
    public string SyncSourceEyebrow => T("orgSyncSourceEyebrow");
    public string SyncLibraryEyebrow => T("orgSyncLibraryEyebrow");
    public string SyncStepScan => T("orgSyncStepScan");
    public string SyncStepSort => T("orgSyncStepSort");
    public string SyncStepReport => T("orgSyncStepReport");
    public string SyncRateFormat => T("orgSyncRateFormat");
    public string SyncRateMinFormat => T("orgSyncRateMinFormat");
    /// <summary>
    /// Size units come from the tables rather than fixed text, so each locale can spell them its
    /// own way. The keys end in uppercase ("sizeUnitKB"), and the table entries must match that
    /// case exactly.
    /// </summary>
    public string SizeUnitKB => T("sizeUnitKB");
    public string SizeUnitMB => T("sizeUnitMB");
    public string SizeUnitGB => T("sizeUnitGB");
    public string OrgSyncStop => T("orgSyncStop");
    public string SyncStatProcessed => T("orgSyncStatProcessed");
    public string SyncStatSorted => T("orgSyncStatSorted");
    public string SyncStatDupes => T("orgSyncStatDupes");
    public string SyncStatErrors => T("orgSyncStatErrors");
    public string OrgSyncLiveTitle => T("orgSyncLiveTitle");
    public string SyncByYear => T("orgSyncByYear");
    public string SyncFeedSorted => T("orgSyncFeedSorted");
    public string SyncFeedDupe => T("orgSyncFeedDupe");

    // Organize report.
    public string RepPhotosSorted => T("repPhotosSorted");
    public string RepDoneSubFormat => T("repDoneSubFormat");
    public string RepSegSorted => T("repSegSorted");
    public string RepSegDupes => T("repSegDupes");
    public string RepSegErrors => T("repSegErrors");
    public string RepSortedByDate => T("repSortedByDate");
    public string RepSortedPool => T("repSortedPool");
    public string RepOpenFolder => T("repOpenFolder");
    public string RepReview => T("repReview");
    public string RepDupesCountFormat => T("repDupesCountFormat");
    public string RepDupesDesc => T("repDupesDesc");
    public string RepViewList => T("repViewList");
    /// <summary>
    /// Singular and plural variants are separate keys, and the caller picks between them, because
    /// no count reaches this class. When a locale lacks only one of the pair, that form alone falls
    /// back to English, and the two can then show in different languages.
    /// </summary>
    public string RepErrOneFormat => T("repErrOneFormat");
    public string RepErrManyFormat => T("repErrManyFormat");
    public string RepErrDescFormat => T("repErrDescFormat");
    public string RepShowInFolder => T("repShowInFolder");
    public string RepOrganizeAnother => T("repOrganizeAnother");
    public string RepDetailedReport => T("repDetailedReport");

    // Verification.
    public string VerifButton => T("verifButton");
    public string VerifTitle => T("verifTitle");
    public string VerifIntro => T("verifIntro");
    public string VerifChecksumLabel => T("verifChecksumLabel");
    public string VerifStart => T("verifStart");
    public string VerifCancel => T("verifCancel");
    public string VerifClose => T("verifClose");
    public string VerifProgressFormat => T("verifProgressFormat");
    public string VerifSidebarFormat => T("verifSidebarFormat");
    public string VerifSummaryOkFormat => T("verifSummaryOkFormat");
    public string VerifSummaryIssuesFormat => T("verifSummaryIssuesFormat");
    public string VerifFailedFormat => T("verifFailedFormat");
    public string VerifSelectionFormat => T("verifSelectionFormat");
    public string VerifDeleteSources => T("verifDeleteSources");
    public string VerifUnselect => T("verifUnselect");
    public string VerifDeleteConfirmFormat => T("verifDeleteConfirmFormat");
    public string VerifConfirmDelete => T("verifConfirmDelete");
    public string VerifKeepFiles => T("verifKeepFiles");
    public string VerifNoSource => T("verifNoSource");
    public string VerifMobileSource => T("verifMobileSource");
    public string RepDupesListTitle => T("repDupesListTitle");
    public string RepNoDupes => T("repNoDupes");
    /// <summary>
    /// There are three duration templates, one each for seconds, minutes and hours. Choosing the
    /// unit for a given length of time, and filling the number in, happen in the calling code.
    /// </summary>
    public string RepDurationSecondsFormat => T("repDurationSecondsFormat");
    public string RepDurationMinutesFormat => T("repDurationMinutesFormat");
    public string RepDurationHoursFormat => T("repDurationHoursFormat");

    // Mobile transfer summary.
    public string MobileConnected => T("mobileConnected");
    public string MobileWaitingPhotos => T("mobileWaitingPhotos");
    public string MobilePhotosReceived => T("mobilePhotosReceived");
    public string MobileOpenFolder => T("mobileOpenFolder");
    public string MobileNewSync => T("mobileNewSync");
    public string MobileSummarySubtitle => T("mobileSummarySubtitle");
    public string MobileTotalSize => T("mobileTotalSize");
    public string MobileDuration => T("mobileDuration");
    public string MobileGetApp => T("mobileGetApp");

    // Mobile app — coming soon.
    public string MobCsEyebrow => T("mobCsEyebrow");
    public string MobCsTitle1 => "Selletix";
    /// <summary>
    /// The first half of this heading is a literal, unlike the Title1 of the other screens. Only
    /// the second half changes with the locale.
    /// </summary>
    public string MobCsTitle2 => T("mobCsTitle2");
    public string MobCsSub => T("mobCsSub");
    public string MobCsShotConnect => T("mobCsShotConnect");
    public string MobCsShotMode => T("mobCsShotMode");
    public string MobCsShotPick => T("mobCsShotPick");
    public string MobCsShotTransfer => T("mobCsShotTransfer");
    public string MobCsShotAllSent => T("mobCsShotAllSent");
    public string MobCsBadge => T("mobCsBadge");
    /// <summary>
    /// Both store-badge names are literals. They read the same in every locale and need no table
    /// keys.
    /// </summary>
    public string MobCsAppStore => "App Store";
    public string MobCsGooglePlay => "Google Play";
    public string MobCsPreview => T("mobCsPreview");
    public string MobCsBetaTitle => T("mobCsBetaTitle");
    public string MobCsBetaDesc => T("mobCsBetaDesc");
    public string MobCsEmail => T("mobCsEmail");
    public string MobCsNotifyBtn => T("mobCsNotifyBtn");
    public string MobCsNotifyOk => T("mobCsNotifyOk");
    public string MobCsFeatTitle => T("mobCsFeatTitle");
    public string MobCsFeat1T => T("mobCsFeat1T");
    public string MobCsFeat1D => T("mobCsFeat1D");
    public string MobCsFeat2T => T("mobCsFeat2T");
    public string MobCsFeat2D => T("mobCsFeat2D");
    public string MobCsFeat3T => T("mobCsFeat3T");
    public string MobCsFeat3D => T("mobCsFeat3D");
    public string MobCsFeat4T => T("mobCsFeat4T");
    public string MobCsFeat4D => T("mobCsFeat4D");

    // Library locations.
    public string LibDestinationTitle => T("libDestinationTitle");
    public string LibDestinationMobileDesc => T("libDestinationMobileDesc");
    public string LibDefault => T("libDefault");
    public string LibAuto => T("libAuto");
    public string LibChoose => T("libChoose");
    public string LibEmpty => T("libEmpty");
    public string LibNewDirectoryLabel => T("libNewDirectoryLabel");
    public string LibNewDirectoryPlaceholder => T("libNewDirectoryPlaceholder");
    public string LibAdd => T("libAdd");
    public string LibNameLabel => T("libNameLabel");
    public string LibNamePlaceholder => T("libNamePlaceholder");
    public string LibManage => T("libManage");
    public string LibFirstDefaultTitle => T("libFirstDefaultTitle");
    public string LibFirstDefaultMessage => T("libFirstDefaultMessage");
    public string LibFirstDefaultNo => T("libFirstDefaultNo");
    public string LibFirstDefaultYes => T("libFirstDefaultYes");
    public string LibChangeDefaultTitle => T("libChangeDefaultTitle");
    public string LibChangeDefaultMessageFormat => T("libChangeDefaultMessageFormat");
    public string LibCurrentDefault => T("libCurrentDefault");
    public string LibNewDefault => T("libNewDefault");
    public string LibChangeDefaultNo => T("libChangeDefaultNo");
    public string LibChangeDefaultYes => T("libChangeDefaultYes");
    public string LibDontAskAgain => T("libDontAskAgain");
    public string LibDefaultToastFormat => T("libDefaultToastFormat");

    // Directories — device library.
    public string DirLibTitle1 => T("dirLibTitle1");
    public string DirLibTitle2 => T("dirLibTitle2");
    public string DirLibSub => T("dirLibSub");
    public string DirLibCount => T("dirLibCount");
    public string DirLibTotalPhotos => T("dirLibTotalPhotos");

    // Library view.
    public string LibColumn => T("libColumn");
    public string LibRename => T("libRename");
    public string LibSaveName => T("libSaveName");
    public string LibRenameHintFormat => T("libRenameHintFormat");
    /// <summary>"Set as default" — promotes a library location to the default.</summary>
    public string LibSetDefault => T("libSetDefault");
    public string LibAutoNote => T("libAutoNote");
    /// <summary>Label of the library viewer's filter.</summary>
    public string LibFilterLabel => T("libFilterLabel");
    public string LibPickerSearch => T("libPickerSearch");
    /// <summary>Kind-filter option "All" — "no kind filtering".</summary>
    public string LibFilterAll => T("libFilterAll");
    /// <summary>Description under the kind-filter "All" option.</summary>
    public string LibFilterAllDescFormat => T("libFilterAllDescFormat");
    /// <summary>Library viewer link that resets the filters.</summary>
    public string LibFilterShowAll => T("libFilterShowAll");
    public string LibSortNewest => T("libSortNewest");
    public string LibSortOldest => T("libSortOldest");
    public string ViewerLibrary => T("viewerLibrary");
    /// <summary>Empty-state headline for the library viewer when the active filter has no
    /// matches.</summary>
    public string LibFilterEmptyTitle => T("libFilterEmptyTitle");
    /// <summary>Empty-state body for a library-viewer filter with no matches.</summary>
    public string LibFilterEmptyDesc => T("libFilterEmptyDesc");
    // Settings → default-library confirm dialog.
    public string SetDefaultLibraryTitle => T("setDefaultLibraryTitle");
    public string SetDefaultLibraryDesc => T("setDefaultLibraryDesc");
    public string SetAskChangeDefaultTitle => T("setAskChangeDefaultTitle");
    public string SetAskChangeDefaultDesc => T("setAskChangeDefaultDesc");
    public string RepTargetLibrary => T("repTargetLibrary");
    public string LibViewPhotos => T("libViewPhotos");
    public string LibAddTitle => T("libAddTitle");
    public string LibAddedToastFormat => T("libAddedToastFormat");
    public string LibExistsToastFormat => T("libExistsToastFormat");
    public string LibDelete => T("libDelete");
    public string LibDeleteTitle => T("libDeleteTitle");
    public string LibDeleteConfirmFormat => T("libDeleteConfirmFormat");
    public string LibRemovedToastFormat => T("libRemovedToastFormat");
    public string LibRescan => T("libRescan");
    public string LibRescanDoneFormat => T("libRescanDoneFormat");
    public string LibRescanNoneFormat => T("libRescanNoneFormat");
    public string LibRescanFailedFormat => T("libRescanFailedFormat");
    public string LibRefreshAll => T("libRefreshAll");
    public string LibRefreshAllDoneFormat => T("libRefreshAllDoneFormat");
    // Organise method (by date vs. free pool).
    public string LibLayoutLabel => T("libLayoutLabel");
    public string LibLayoutByDate => T("libLayoutByDate");
    public string LibLayoutByDateTip => T("libLayoutByDateTip");
    public string LibLayoutPool => T("libLayoutPool");
    public string LibLayoutPoolTip => T("libLayoutPoolTip");
    public string LibLayoutPoolBadge => T("libLayoutPoolBadge");
    public string LibLast => T("libLast");
    public string LibLayoutPickTitle => T("libLayoutPickTitle");
    public string LibLayoutPickMessage => T("libLayoutPickMessage");
    public string LibEyebrow => T("libEyebrow");
    public string LibTitle1 => T("libTitle1");
    public string LibTitle2 => T("libTitle2");
    public string LibSub => T("libSub");
    public string LibPeriod => T("libPeriod");
    public string LibFrom => T("libFrom");
    public string LibTo => T("libTo");
    /// <summary>
    /// The count decides which of this pair the caller uses. These two keys are returned
    /// independently, following the same singular and plural split described for the error formats.
    /// </summary>
    public string LibPhoto1 => T("libPhoto1");    // "photo"
    public string LibPhotoN => T("libPhotoN");    // "photos"
    public string LibToday => T("libToday");
    public string LibYesterday => T("libYesterday");
    public string LibPeriodAll => T("libPeriodAll");
    public string LibPeriodToday => T("libPeriodToday");
    public string LibPeriodD7 => T("libPeriodD7");
    public string LibPeriodD30 => T("libPeriodD30");
    public string LibPeriodMonth => T("libPeriodMonth");
    public string LibPeriodYear => T("libPeriodYear");
    public string LibPeriodLastYear => T("libPeriodLastYear");
    public string LibPeriodCustom => T("libPeriodCustom");
    public string LibMediaAll => T("libMediaAll");
    public string LibMediaPhoto => T("libMediaPhoto");
    public string LibMediaVideo => T("libMediaVideo");
    public string LibMediaDeleted => T("libMediaDeleted");
    public string LibRestore => T("libRestore");
    public string LibEmptyTitle => T("libEmptyTitle");
    public string LibEmptyDesc => T("libEmptyDesc");
    public string LibShowAll => T("libShowAll");
    /// <summary>Shown while the library is still being indexed for the filter.</summary>
    public string LibIndexing => T("libIndexing");
    public string LibJumpStart => T("libJumpStart");
    public string LibJumpEnd => T("libJumpEnd");
    /// <summary>
    /// Goes through Get rather than calling T directly. Get only forwards to T, so the result and
    /// the fallback order are the same as for every other label.
    /// </summary>
    public string LibLoadMore => Get("libLoadMore");

    // Media viewer.
    public string VwDevice => T("vwDevice");
    public string VwCaptured => T("vwCaptured");
    public string VwDims => T("vwDims");
    public string VwSize => T("vwSize");
    public string VwFolder => T("vwFolder");
    public string VwShare => T("vwShare");
    public string VwOpen => T("vwOpen");
    public string VwSynced => T("vwSynced");
    public string VwOpenFolder => T("vwOpenFolder");
    public string VwPath => T("vwPath");
    public string VwClose => T("vwClose");
    public string VwBack => T("vwBack");
    // Photo information popup.
    public string VwDetails => T("vwDetails");
    public string VwFile => T("vwFile");
    public string VwOrigin => T("vwOrigin");
    public string VwResolution => T("vwResolution");
    public string VwSavedIn => T("vwSavedIn");
    public string VwCopyPath => T("vwCopyPath");
    public string VwCopyPhoto => T("vwCopyPhoto");
    public string VwShortcuts => T("vwShortcuts");
    public string VwBrowse => T("vwBrowse");
    public string VwSelect => T("vwSelect");
    public string VwCopyTo => T("vwCopyTo");
    public string VwMoveTo => T("vwMoveTo");
    public string OpenInLibrary => T("openInLibrary");
    public string TransferFailed => T("transferFailed");
    public string TransferCopied1Format => T("transferCopied1Format");
    public string TransferCopiedNFormat => T("transferCopiedNFormat");
    /// <summary>Source-location suffix for a transfer selection.</summary>
    public string TransferContext1FromFormat => T("transferContext1FromFormat");
    public string TransferContextNFromFormat => T("transferContextNFromFormat");
    public string TransferOther => T("transferOther");
    public string TransferCreateNew => T("transferCreateNew");
    public string MoveDeleteTitle1 => T("moveDeleteTitle1");
    public string MoveDeleteTitleNFormat => T("moveDeleteTitleNFormat");
    public string MoveDeleteBody1Format => T("moveDeleteBody1Format");
    public string MoveDeleteBodyNFormat => T("moveDeleteBodyNFormat");
    public string MoveDeleteBodyKeep1Format => T("moveDeleteBodyKeep1Format");
    public string MoveDeleteBodyKeepNFormat => T("moveDeleteBodyKeepNFormat");
    public string VwPrev => T("vwPrev");
    public string VwNext => T("vwNext");
    public string VwDelete => T("vwDelete");
    public string VwSlideshow => T("vwSlideshow");
    // Slideshow overlay.
    public string SsPlay => T("ssPlay");
    public string SsPause => T("ssPause");
    public string SsExit => T("ssExit");
    public string SsDelay => T("ssDelay");
    public string SsPhotoSelected => T("ssPhotoSelected");
    public string SsPhotoDeselected => T("ssPhotoDeselected");

    // Recent transfers.
    public string RecEyebrow => T("recEyebrow");
    public string RecTitle1 => T("recTitle1");
    public string RecTitle2 => T("recTitle2");
    public string RecSub => T("recSub");
    public string RecSync1 => T("recSync1");
    public string RecSyncN => T("recSyncN");
    public string RecSelectAll => T("recSelectAll");
    public string RecDeselectAll => T("recDeselectAll");
    public string RecCancel => T("recCancel");
    public string RecSelected1 => T("recSelected1");
    public string RecSelectedNFormat => T("recSelectedNFormat");
    public string RecDelete => T("recDelete");
    public string RecGroupSelect => T("recGroupSelect");
    public string RecGroupUnselect => T("recGroupUnselect");
    public string RecEmptyTitle => T("recEmptyTitle");
    public string RecEmptyDesc => T("recEmptyDesc");
    public string RecEmptyCta => T("recEmptyCta");
    // Activity categories.
    public string RecSourceImport => T("recSourceImport");
    public string RecSourceOrganize => T("recSourceOrganize");
    public string RecSourceTransfer => T("recSourceTransfer");
    public string DelProgressFormat => T("delProgressFormat");
    public string DelTitle1 => T("delTitle1");
    public string DelTitleNFormat => T("delTitleNFormat");
    public string DelBody1 => T("delBody1");
    public string DelBodyN => T("delBodyN");
    public string DelBodyKeep1 => T("delBodyKeep1");
    public string DelBodyKeepN => T("delBodyKeepN");
    public string DelFromDisk => T("delFromDisk");
    public string DelCancel => T("delCancel");
    public string DelConfirm => T("delConfirm");
    public string ToastDel1 => T("toastDel1");
    public string ToastDelNFormat => T("toastDelNFormat");
    public string ToastDelFailed1 => T("toastDelFailed1");
    public string ToastDelFailedNFormat => T("toastDelFailedNFormat");
    public string ToastRemovedKeep1 => T("toastRemovedKeep1");
    public string ToastRemovedKeepNFormat => T("toastRemovedKeepNFormat");
    public string ToastRestored1 => T("toastRestored1");
    public string ToastRestoredNFormat => T("toastRestoredNFormat");
    public string ToastRestoredSomeFormat => T("toastRestoredSomeFormat");
    public string ToastRestoreMissingFormat => T("toastRestoreMissingFormat");
    public string ToastUndo => T("toastUndo");
    public string ScanStatusOneFormat => T("scanStatusOneFormat");
    public string ScanStatusManyFormat => T("scanStatusManyFormat");
    public string ScanPause => T("scanPause");
    public string ScanResume => T("scanResume");
    public string ToastPhotoCopied => T("toastPhotoCopied");
    public string ToastCopyFailed => T("toastCopyFailed");

    // Terms of use.
    public string TosTitle => T("tosTitle");
    public string TosMessage => T("tosMessage");
    public string TosLink => T("tosLink");
    public string TosLinkHere => T("tosLinkHere");
    public string TosCheck => T("tosCheck");
    public string TosAccept => T("tosAccept");
    public string TosDecline => T("tosDecline");
    /// <summary>
    /// TosVersion is read from the tables like any other label, so each locale's file supplies its
    /// own text. This class does no comparison with it.
    /// </summary>
    public string TosVersion => T("tosVersion");

    // Navigation — import, back/forward and history.
    public string NavImport => T("navImport");
    public string NavBack => T("navBack");
    public string NavForward => T("navForward");
    public string NavBackToFormat => T("navBackToFormat");
    public string NavForwardToFormat => T("navForwardToFormat");
    public string NavHistoryTitle => T("navHistoryTitle");
    public string NavHistoryClear => T("navHistoryClear");
    public string NavHistoryEmpty => T("navHistoryEmpty");

    // Import — folders and files dropped on the window go through deduplication.
    public string ImportEyebrow => T("importEyebrow");
    public string ImportTitle1 => T("importTitle1");
    public string ImportTitle2 => T("importTitle2");
    public string ImportSubtitle => T("importSubtitle");
    public string ImportDestinationDesc => T("importDestinationDesc");
    public string ImportDropTitle => T("importDropTitle");
    public string ImportDropRelease => T("importDropRelease");
    public string ImportDropFormats => T("importDropFormats");
    public string ImportOr => T("importOr");
    public string ImportChooseFiles => T("importChooseFiles");
    public string ImportChooseFolder => T("importChooseFolder");
    public string ImportDropMore => T("importDropMore");
    public string ImportQueueTitle => T("importQueueTitle");
    public string ImportRemoveAll => T("importRemoveAll");
    public string ImportRemove => T("importRemove");
    public string ImportLooseFiles => T("importLooseFiles");
    public string ImportReadingFolder => T("importReadingFolder");
    /// <summary>
    /// Import counts come in One and Many pairs for photos, videos and files, six keys in all. Each
    /// one falls back on its own if a locale leaves it out.
    /// </summary>
    public string ImportPhotoOne => T("importPhotoOne");
    public string ImportPhotoMany => T("importPhotoMany");
    public string ImportVideoOne => T("importVideoOne");
    public string ImportVideoMany => T("importVideoMany");
    public string ImportFileOne => T("importFileOne");
    public string ImportFileMany => T("importFileMany");
    public string ImportSkippedFormat => T("importSkippedFormat");
    public string ImportSkippedTooltipFormat => T("importSkippedTooltipFormat");
    public string ImportModeCopy => T("importModeCopy");
    public string ImportModeCopyDesc => T("importModeCopyDesc");
    public string ImportModeMove => T("importModeMove");
    public string ImportModeMoveDesc => T("importModeMoveDesc");
    public string ImportDuplicatesNote => T("importDuplicatesNote");
    public string ImportStartFormat => T("importStartFormat");
    public string ImportRunTitle => T("importRunTitle");
    public string ImportFrom => T("importFrom");
    public string ImportInto => T("importInto");
    public string ImportSourcesFormat => T("importSourcesFormat");
    public string ImportStop => T("importStop");
    public string ImportNowCopying => T("importNowCopying");
    public string ImportNowMoving => T("importNowMoving");
    public string ImportLeftFormat => T("importLeftFormat");
    public string ImportLatestFiles => T("importLatestFiles");
    public string ImportDuplicateChip => T("importDuplicateChip");
    public string ImportDoneOne => T("importDoneOne");
    public string ImportDoneMany => T("importDoneMany");
    public string ImportDoneDetailFormat => T("importDoneDetailFormat");
    public string ImportStopped => T("importStopped");
    public string ImportComplete => T("importComplete");
    public string ImportLegendImported => T("importLegendImported");
    public string ImportLegendDuplicates => T("importLegendDuplicates");
    public string ImportLegendNotProcessed => T("importLegendNotProcessed");
    public string ImportViewInLibrary => T("importViewInLibrary");
    public string ImportMore => T("importMore");
    public string ImportOverlayTitle => T("importOverlayTitle");
    public string ImportOverlayDesc => T("importOverlayDesc");
    public string ImportOverlayHint => T("importOverlayHint");
    public string ImportBusyTitle => T("importBusyTitle");
    public string ImportBusyDesc => T("importBusyDesc");
    public string ImportToastAddedFormat => T("importToastAddedFormat");
    public string ImportToastNothing => T("importToastNothing");
    public string ImportNewRun => T("importNewRun");
    public string ImportFilterTitle => T("importFilterTitle");
    public string ImportFilterMsg => T("importFilterMsg");
    public string ImportFilterStart => T("importFilterStart");
    public string ImportRunErrorFormat => T("importRunErrorFormat");

    // Organize — dialogs & completion not already covered above.
    public string OrgNewRun => T("orgNewRun");
    public string OrgRunStillStopping => T("orgRunStillStopping");

    // Agent (computer import companion).
    public string AgentEyebrow => T("agentEyebrow");
    public string AgentTitle1 => T("agentTitle1");
    public string AgentTitle2 => T("agentTitle2");
    public string AgentSub => T("agentSub");
    public string AgentWhatT => T("agentWhatT");
    public string AgentWhatD => T("agentWhatD");
    public string AgentPoint1T => T("agentPoint1T");
    public string AgentPoint1D => T("agentPoint1D");
    public string AgentPoint2T => T("agentPoint2T");
    public string AgentPoint2D => T("agentPoint2D");
    public string AgentPoint3T => T("agentPoint3T");
    public string AgentPoint3D => T("agentPoint3D");
    public string AgentPoint4T => T("agentPoint4T");
    public string AgentPoint4D => T("agentPoint4D");
    public string AgentDlT => T("agentDlT");
    public string AgentDlD => T("agentDlD");
    /// <summary>
    /// The three operating-system names are literals and skip the lookup, so no table needs keys
    /// for them and they never change with the locale.
    /// </summary>
    public string AgentOsWin => "Windows";
    public string AgentOsMac => "macOS";
    public string AgentOsLinux => "Linux";
    // Coming soon.
    public string AgentSoonT => T("agentSoonT");
    public string AgentSoonD => T("agentSoonD");
    public string AgentSoonEmail => T("agentSoonEmail");
    public string AgentSoonBtn => T("agentSoonBtn");
    public string AgentSoonOk => T("agentSoonOk");
    // Pairing steps.
    public string AgentStep1T => T("agentStep1T");
    public string AgentStep1D => T("agentStep1D");
    public string AgentStep2T => T("agentStep2T");
    public string AgentStep2D => T("agentStep2D");
    public string AgentStep3T => T("agentStep3T");
    public string AgentStep3D => T("agentStep3D");
    public string AgentPrivT => T("agentPrivT");
    public string AgentPriv1 => T("agentPriv1");
    public string AgentPriv2 => T("agentPriv2");
    public string AgentPriv3 => T("agentPriv3");
    public string AgentPriv4 => T("agentPriv4");
    // "Your computer" dashboard.
    public string AgentITitle1 => T("agentITitle1");
    public string AgentITitle2 => T("agentITitle2");
    public string AgentISub => T("agentISub");
    public string AgentIActive => T("agentIActive");
    public string AgentIPaused => T("agentIPaused");
    public string AgentIStopped => T("agentIStopped");
    public string AgentIPausedD => T("agentIPausedD");
    public string AgentIStoppedD => T("agentIStoppedD");
    public string AgentIRunningSince => T("agentIRunningSince");
    public string AgentIPause => T("agentIPause");
    public string AgentIResume => T("agentIResume");
    public string AgentIToday => T("agentIToday");
    public string AgentIMonth => T("agentIMonth");
    public string AgentIDevices => T("agentIDevices");
    public string AgentILast => T("agentILast");
    public string AgentIActT => T("agentIActT");
    public string AgentINoTransfers => T("agentINoTransfers");
    public string AgentIPhotosCount => T("agentIPhotosCount");
    public string AgentIImport => T("agentIImport");
    public string AgentIDestT => T("agentIDestT");
    public string AgentIDestOpen => T("agentIDestOpen");
    public string AgentIDestFree => T("agentIDestFree");
    public string AgentIDestUnset => T("agentIDestUnset");
    public string AgentIDevT => T("agentIDevT");
    public string AgentIDevForget => T("agentIDevForget");
    public string AgentINoDevices => T("agentINoDevices");
    public string AgentIDevMeta => T("agentIDevMeta");
    public string AgentISetT => T("agentISetT");
    public string AgentISet1T => T("agentISet1T");
    public string AgentISet1D => T("agentISet1D");
    public string AgentISet2T => T("agentISet2T");
    public string AgentISet2D => T("agentISet2D");
    public string AgentISet3T => T("agentISet3T");
    public string AgentISet3D => T("agentISet3D");
    public string AgentIVerT => T("agentIVerT");
    public string AgentIVerOk => T("agentIVerOk");
    public string AgentIVerUpdate => T("agentIVerUpdate");
    public string AgentICheck => T("agentICheck");
    /// <summary>
    /// A fixed dash, the same in every locale, with no key behind it. It reads the same even when a
    /// table is missing or empty.
    /// </summary>
    public string AgentIVerUnknown => "—";
    // Relative time.
    public string TimeJustNow => T("timeJustNow");
    /// <summary>
    /// These keys supply only the words for relative times. This class holds no clock or
    /// thresholds; deciding which phrase fits an elapsed time is done by the code that reads them.
    /// </summary>
    public string TimeMinAgo => T("timeMinAgo");
    public string TimeHoursAgo => T("timeHoursAgo");
    public string TimeTodayAt => T("timeTodayAt");
    public string TimeYesterdayAt => T("timeYesterdayAt");
    public string TimeYesterday => T("timeYesterday");
    public string TimeDaysAgo => T("timeDaysAgo");
    /// <summary>
    /// Returns the same dash as AgentIVerUnknown, but the two are separate properties, so changing
    /// one literal leaves the other as it is.
    /// </summary>
    public string TimeNever => "—";
    // Agent transfer states.
    public string AgentStateQueued => T("agentStateQueued");
    public string AgentStateRunning => T("agentStateRunning");
    public string AgentStatePaused => T("agentStatePaused");
    public string AgentStateCompleted => T("agentStateCompleted");
    public string AgentStateFailed => T("agentStateFailed");
    public string AgentStateCanceled => T("agentStateCanceled");

    // Mobile pairing wizard — animated steps shown before the code is entered.
    public string MobPairStepsTitle => T("mobPairStepsTitle");
    public string MobPairStep1Title => T("mobPairStep1Title");
    public string MobPairStep1Desc => T("mobPairStep1Desc");
    public string MobPairStep2Title => T("mobPairStep2Title");
    public string MobPairStep2Desc => T("mobPairStep2Desc");
    public string MobPairStep3Title => T("mobPairStep3Title");
    public string MobPairStep3Desc => T("mobPairStep3Desc");
    public string MobPairStep4Title => T("mobPairStep4Title");
    public string MobPairStep4Desc => T("mobPairStep4Desc");
    public string MobPairStepsMeta => T("mobPairStepsMeta");

    // Organize — animated guide panel.
    public string OrgAnimTitle => T("orgAnimTitle");
    public string OrgAnimStep1Title => T("orgAnimStep1Title");
    public string OrgAnimStep1Desc => T("orgAnimStep1Desc");
    public string OrgAnimStep2Title => T("orgAnimStep2Title");
    public string OrgAnimStep2Desc => T("orgAnimStep2Desc");
    public string OrgAnimStep3Title => T("orgAnimStep3Title");
    public string OrgAnimStep3Desc => T("orgAnimStep3Desc");
    public string OrgAnimStep4Title => T("orgAnimStep4Title");
    public string OrgAnimStep4Desc => T("orgAnimStep4Desc");
    /// <summary>
    /// These "mobPairAnim" keys sit under the organize guide heading, but the lookup uses only the
    /// key string, so where a property sits in the source has no effect.
    /// </summary>
    public string MobPairAnimPause => T("mobPairAnimPause");
    public string MobPairAnimPlay => T("mobPairAnimPlay");
    public string MobPairAnimInstall => T("mobPairAnimInstall");
    public string MobPairAnimOpen => T("mobPairAnimOpen");
    public string MobPairAnimCode => T("mobPairAnimCode");
    public string MobPairAnimEnterOn => T("mobPairAnimEnterOn");
    public string MobPairAnimSameWifi => T("mobPairAnimSameWifi");
    public string MobPairAnimPaired => T("mobPairAnimPaired");
    public string MobPairAnimTransfer => T("mobPairAnimTransfer");
    public string MobPairAnimSent => T("mobPairAnimSent");
    public string MobPairAnimSorted => T("mobPairAnimSorted");

    // Mobile pairing — approval popup, code popup, paired notice.
    public string MobPairRequestTitle => T("mobPairRequestTitle");
    public string MobPairRequestMessageFormat => T("mobPairRequestMessageFormat");
    public string MobPairAllow => T("mobPairAllow");
    public string MobPairDecline => T("mobPairDecline");
    public string MobPairCodeTitleFormat => T("mobPairCodeTitleFormat");
    public string MobPairCodeWaiting => T("mobPairCodeWaiting");
    public string MobPairCancel => T("mobPairCancel");
    public string MobPairedTitleFormat => T("mobPairedTitleFormat");
    public string MobPairedMessage => T("mobPairedMessage");

    // Sync screen — the mobile transfer flow (labels not already bound above).
    public string SyncConnected => T("syncConnected");
    public string SyncConnectedDetail => T("syncConnectedDetail");
    public string SyncImported => T("syncImported");
    public string SyncPhotos => T("syncPhotos");
    public string SyncVideos => T("syncVideos");
    public string SyncSpeed => T("syncSpeed");
    public string SyncPhotosPerMinute => T("syncPhotosPerMinute");
    public string SyncReceiving => T("syncReceiving");
    public string SyncDoneTitle => T("syncDoneTitle");
    public string SyncDoneMessage => T("syncDoneMessage");
    /// <summary>Time-left label during the transfer, in whole minutes (e.g. "4 min").</summary>
    public string SyncLeftMinutesFormat => T("syncLeftMinutesFormat");
    /// <summary>Time-left label during the transfer, in seconds (e.g. "30 sec").</summary>
    public string SyncLeftSecondsFormat => T("syncLeftSecondsFormat");
    /// <summary>Post-transfer size label — already-formatted byte size ("280 MB").</summary>
    public string SyncReceivedSizeFormat => T("syncReceivedSizeFormat");
    /// <summary>
    /// Separate from SyncStop and OrgSyncStop. Each of the three stop labels reads its own key, so
    /// the tables can word them differently.
    /// </summary>
    public string SyncStopConnection => T("syncStopConnection");

    // Live panel.
    public string SyncLiveTitle => T("syncLiveTitle");

    // Receive-completion dialog.
    public string SyncSavedTo => T("syncSavedTo");
    /// <summary>
    /// SyncOpenFolder, MobileOpenFolder, RepOpenFolder and VwOpenFolder read four distinct keys. A
    /// table entry for one does not fill in for the others.
    /// </summary>
    public string SyncOpenFolder => T("syncOpenFolder");
    /// <summary>Toast after the user stops the transfer.</summary>
    public string SyncStoppedToastFormat => T("syncStoppedToastFormat");

    // Units.
    public string UnitMb => T("unitMb");
    /// <summary>
    /// These unit keys are separate from the "sizeUnit" keys above and are looked up independently.
    /// A table can translate one set and not the other, and the two can then appear in different
    /// languages on the same screen.
    /// </summary>
    public string UnitGb => T("unitGb");
    public string UnitMbPerSecond => T("unitMbPerSecond");
}
