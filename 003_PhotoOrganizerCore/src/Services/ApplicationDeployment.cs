/*
 * Reports whether the app was network-deployed by reading environment variables, and offers update
 * calls that report no newer version. CurrentDeployment hands out one lazily created instance, but
 * only when the deployment flag variable is "true" in any casing; otherwise it throws
 * InvalidOperationException. Version values come from the assembly that contains this class.
 */
namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Classe pour gérer le déploiement ClickOnce et l'auto-update
/// </summary>
public class ApplicationDeployment
{
    /// <summary>
    /// Created on the first CurrentDeployment access after the flag is found set, then reused for
    /// later accesses.
    /// </summary>
    private static ApplicationDeployment? _currentDeployment;
    
    /// <summary>
    /// Obtient une valeur indiquant si l'application a été déployée via ClickOnce
    /// </summary>
    public static bool IsNetworkDeployed => 
        Environment.GetEnvironmentVariable("ClickOnce_IsNetworkDeployed")?.ToLower() == "true";
    
    /// <summary>
    /// Obtient l'instance actuelle du déploiement
    /// </summary>
    public static ApplicationDeployment CurrentDeployment => 
        IsNetworkDeployed ? (_currentDeployment ??= new ApplicationDeployment()) : 
        throw new InvalidOperationException("L'application n'est pas déployée via ClickOnce.");

    /// <summary>
    /// Obtient l'URI d'activation si disponible
    /// </summary>
    public Uri? ActivationUri
    {
        get
        {
            var activationUriString = Environment.GetEnvironmentVariable("ClickOnce_ActivationUri");
            // A non-empty value must be an absolute URI, or new Uri throws UriFormatException. The
            // value is not cached, so every read parses the variable again.
            return string.IsNullOrEmpty(activationUriString) ? null : new Uri(activationUriString);
        }
    }

    /// <summary>
    /// Vérifie s'il y a une mise à jour disponible
    /// </summary>
    public bool CheckForUpdate()
    {
        return false;
    }

    /// <summary>
    /// Retourne les informations détaillées sur la mise à jour
    /// </summary>
    public UpdateCheckInfo CheckForDetailedUpdate()
    {
        return new UpdateCheckInfo
        {
            UpdateAvailable = false,
            IsUpdateRequired = false,
            AvailableVersion = GetCurrentVersion(),
            MinimumRequiredVersion = GetCurrentVersion()
        };
    }

    /// <summary>
    /// Met à jour l'application vers la dernière version
    /// </summary>
    public void Update()
    {
        throw new NotImplementedException("La mise à jour automatique n'est pas implémentée pour .NET Core.");
    }

    /// <summary>
    /// Obtient la version actuelle de l'application
    /// </summary>
    private string GetCurrentVersion()
    {
        // GetExecutingAssembly is the assembly holding this class, which need not be the app's
        // entry assembly. The literal is used only when that assembly has no version.
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
    }
}

/// <summary>
/// Informations détaillées sur la vérification des mises à jour
/// </summary>
public class UpdateCheckInfo
{
    /// <summary>
    /// Obtient ou définit une valeur indiquant si une mise à jour est disponible
    /// </summary>
    public bool UpdateAvailable { get; set; }
    
    /// <summary>
    /// Obtient ou définit une valeur indiquant si la mise à jour est obligatoire
    /// </summary>
    public bool IsUpdateRequired { get; set; }
    
    /// <summary>
    /// Obtient ou définit la version disponible
    /// </summary>
    public string AvailableVersion { get; set; } = string.Empty;
    
    /// <summary>
    /// Obtient ou définit la version minimale requise
    /// </summary>
    public string MinimumRequiredVersion { get; set; } = string.Empty;
}
