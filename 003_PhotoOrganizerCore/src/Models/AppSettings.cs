/*
 * Every persisted user preference of the application in one MessagePack object: behaviour on
 * duplicates and copy checks, recent folder lists, theme, language and last page, agent and
 * mobile-sync switches, terms-of-service acceptance, mobile session data and gallery options. Each
 * property sits at a fixed integer key, so serialized data keeps its meaning only while keys are
 * neither reused nor reordered. Property initializers give the defaults a fresh instance starts
 * with.
 */
using MessagePack;

namespace PhotoOrganizer.Core.Models;

/// <summary>
/// Paramètres persistés de l'application.
///
/// Sérialisé en MessagePack (binaire, array-based) via les attributs
/// [MessagePackObject] / [Key] des propriétés. Un champ existant ne doit jamais changer de clé ;
/// seuls les nouveaux champs reçoivent un index inutilisé.
/// </summary>
[MessagePackObject]
public class AppSettings
{
    /// <summary>
    /// Starts at Skip; the other choices come from DuplicateHandling.
    /// </summary>
    [Key(0)] public DuplicateHandling HandleDuplicates { get; set; } = DuplicateHandling.Skip;
    /// <summary>
    /// Has no initializer, so it starts at the enum's zero value.
    /// </summary>
    [Key(1)] public CopyVerificationLevel CopyVerification { get; set; }
    [Key(2)] public bool GenerateReports { get; set; } = true;
    [Key(3)] public bool UseParallelProcessing { get; set; }

    // Historique des répertoires.
    [Key(4)] public List<string> RecentInputDirectories { get; set; } = new();
    /// <summary>
    /// Both recent lists start empty; nothing here caps their length or sets their order.
    /// </summary>
    [Key(5)] public List<string> RecentOutputDirectories { get; set; } = new();

    /// <summary>
    /// One-time flags: false on a fresh instance, and nothing in this class sets or resets them.
    /// </summary>
    [Key(6)] public bool HasOpenedThankYouPage { get; set; }
    [Key(7)] public bool HasRegisteredProtocol { get; set; }

    // Thème visuel : STRING, pas bool ("dark"/"light"). Défaut = dark.
    [Key(8)] public string UiTheme { get; set; } = "dark";

    // Langue d'interface : "" (vide) = langue par défaut ; sinon code ISO 639-1
    // minuscule ("fr"/"en") qui force cette langue à l'affichage.
    [Key(9)] public string UiLanguage { get; set; } = "";

    // Dernière page UI consultée — STRING, pas enum typé : un futur retrait ou renommage
    // d'une page ne doit pas casser la désérialisation des anciens enregistrements.
    [Key(10)] public string UiLastPage { get; set; } = "Home";

    /// <summary>Filtre média appliqué aux imports.</summary>
    [Key(11)] public ImportMediaFilter ImportMediaFilter { get; set; }

    /// <summary>État de la case « Activer la fonction mobile ».</summary>
    [Key(12)] public bool ActivateMobileSyncFeature { get; set; }

    /// <summary>État de la case « Démarrage automatique » de l'Agent. Défaut : true.</summary>
    [Key(13)] public bool AgentAutoStartEnabled { get; set; } = true;

    /// <summary>État de la case « Activer la fonction Agent ».</summary>
    [Key(14)] public bool ActivateAgentFeature { get; set; }

    /// <summary>Pause de la réception des envois mobiles par l'Agent.</summary>
    [Key(15)] public bool AgentReceivingPaused { get; set; }

    /// <summary>Notification Windows à l'arrivée de nouveaux fichiers. Défaut : true.</summary>
    [Key(16)] public bool AgentNotifyOnArrival { get; set; } = true;

    /// <summary>Traitement des médias arrivés. Défaut : true.</summary>
    [Key(17)] public bool AgentSortOnArrival { get; set; } = true;

    // Acceptation des conditions d'utilisation.
    [Key(18)] public bool HasAcceptedTermsOfService { get; set; }
    /// <summary>
    /// Null on a fresh instance; they hold when acceptance happened, the app version it happened
    /// under and the terms version accepted.
    /// </summary>
    [Key(19)] public DateTime? TermsOfServiceAcceptedUtc { get; set; }
    [Key(20)] public string? TermsOfServiceAcceptedAppVersion { get; set; }
    [Key(21)] public string? TermsOfServiceAcceptedVersion { get; set; }

    // Synchronisation mobile.
    [Key(22)] public int MobileSyncPort { get; set; }
    /// <summary>
    /// Mobile session data: the token is null and the reuse counter zero on a fresh instance.
    /// </summary>
    [Key(23)] public string? MobileSyncSessionToken { get; set; }
    [Key(24)] public int MobileSyncReuseCount { get; set; }

    /// <summary>État répondu du prompt de choix de la bibliothèque par défaut.</summary>
    [Key(25)] public bool HasAnsweredDefaultLibraryPrompt { get; set; }

    /// <summary>« Demander de changer la bibliothèque par défaut ». Défaut : true.</summary>
    [Key(26)] public bool AskToChangeDefaultLibrary { get; set; } = true;

    /// <summary>
    /// Further mobile settings placed at new keys after 26, so every earlier key keeps its
    /// position.
    /// </summary>
    [Key(27)] public string? MobileSyncSecret { get; set; }
    [Key(28)] public bool MobileListeningEnabled { get; set; }
    [Key(29)] public string? MobileLibrariesRootDirectory { get; set; }
    [Key(30)] public bool HasShownMobileLibrariesRootNotice { get; set; }

    [Key(31)] public bool RemoveFromDisk { get; set; }

    // Galerie de photos.
    [Key(32)] public bool UiPhotosSortOldestFirst { get; set; }
    /// <summary>
    /// Last gallery folder shown; null on a fresh instance.
    /// </summary>
    [Key(33)] public string? UiPhotosLibraryPath { get; set; }
}
