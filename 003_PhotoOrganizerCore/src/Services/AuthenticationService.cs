/*
 * Keeps the sign-in token and its expiry in memory, loads them once from the user data store on
 * first use, and writes changes back to the store on background tasks. GetToken and GetTokenAsync
 * both hand out the token only while IsTokenValid holds. SaveToken reads the expiry from the token
 * itself, and ClearToken drops both values. Every field is guarded by the one lock object.
 */
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using System.IdentityModel.Tokens.Jwt;

namespace PhotoOrganizer.Core.Services;

/// <summary>
/// Service de gestion de l'authentification JWT
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private readonly IUserDataService _userDataService;
    private string? _token;
    private DateTime? _tokenExpiration;
    private readonly object _lock;
    /// <summary>
    /// Set once, before the load begins, and never reset, even by ClearToken, so the store is read
    /// at most once per instance.
    /// </summary>
    private bool _isInitialized;
    private readonly TaskCompletionSource<bool> _initDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _tokenChanged;
    private Task _storeWrites = Task.CompletedTask;

    public AuthenticationService(IUserDataService userDataService)
    {
        _userDataService = userDataService;
        _lock = new object();
    }

    /// <summary>
    /// Charge les données utilisateur depuis le stockage asynchrone
    /// </summary>
    private async Task EnsureInitializedAsync()
    {
        if (_isInitialized)
        {
            await _initDone.Task.ConfigureAwait(false);
            return;
        }

        bool loadHere;
        lock (_lock)
        {
            // The flag is checked again under the lock, so only one caller starts the load.
            loadHere = !_isInitialized;
            _isInitialized = true;
        }

        if (!loadHere)
        {
            await _initDone.Task.ConfigureAwait(false);
            return;
        }

        try
        {
            var userData = await _userDataService.LoadUserDataAsync();
            // With no stored data both fields stay null, so the token counts as invalid.
            if (userData != null)
            {
                lock (_lock)
                {
                    if (!_tokenChanged)
                    {
                        _token = userData.Token;
                        _tokenExpiration = userData.TokenExpiration;
                    }
                }
            }
        }
        finally
        {
            _initDone.TrySetResult(true);
        }
    }

    /// <inheritdoc />
    public string? GetToken()
    {
        // Synchrone pour la compatibilité : attend la fin de l'initialisation
        Task.Run(EnsureInitializedAsync).GetAwaiter().GetResult();

        lock (_lock)
        {
            // IsTokenValid takes the same lock again, which works because C# locks are re-entrant
            // on the same thread.
            return IsTokenValid() ? _token : null;
        }
    }

    /// <summary>
    /// Récupère le token asynchrone (préféré pour les appels HTTP)
    /// </summary>
    public async Task<string?> GetTokenAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);

        lock (_lock)
        {
            return IsTokenValid() ? _token : null;
        }
    }

    /// <inheritdoc />
    public void SaveToken(string token)
    {
        // A null, empty or blank token is treated as signing out.
        if (string.IsNullOrWhiteSpace(token))
        {
            ClearToken();
            return;
        }

        // Décoder le JWT pour obtenir l'expiration (sans valider la signature)
        var expiration = ExtractTokenExpiration(token);

        // Sauvegarder en mémoire immédiatement
        lock (_lock)
        {
            _token = token;
            // If the expiry cannot be read it is stored as null, so IsTokenValid rejects the token
            // at once even though it was saved.
            _tokenExpiration = expiration;
            _tokenChanged = true;

            // Sauvegarder asynchrone en arrière-plan
            _storeWrites = _storeWrites.ContinueWith(async _ =>
            {
                try
                {
                    // The current record is loaded and only its token fields are changed, so other
                    // stored user data is kept; a missing record is replaced by a new one.
                    var userData = await _userDataService.LoadUserDataAsync() ?? new UserData();
                    userData.Token = token;
                    userData.TokenExpiration = expiration;
                    await _userDataService.SaveUserDataAsync(userData);
                }
                catch
                {
                    // Ignorer les erreurs
                }
            }, TaskScheduler.Default).Unwrap();
        }
    }

    /// <inheritdoc />
    public bool IsTokenValid()
    {
        lock (_lock)
        {
            // A token with no expiry is invalid. A token expiring at 12:00 UTC counts as valid
            // only before 11:59 UTC.
            if (string.IsNullOrWhiteSpace(_token) || !_tokenExpiration.HasValue)
                return false;

            // Ajouter une marge de sécurité de 1 minute
            return DateTime.UtcNow < _tokenExpiration.Value.AddMinutes(-1);
        }
    }

    /// <inheritdoc />
    public void ClearToken()
    {
        // Memory is cleared first under the lock, so GetToken returns null at once, before the
        // store is cleared.
        lock (_lock)
        {
            _token = null;
            _tokenExpiration = null;
            _tokenChanged = true;

            // Nettoyer les données utilisateur en background
            _storeWrites = _storeWrites.ContinueWith(async _ =>
            {
                try
                {
                    await _userDataService.ClearUserDataAsync();
                }
                catch
                {
                    // Ignorer les erreurs
                }
            }, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Extrait la date d'expiration du token JWT (sans valider la signature)
    /// </summary>
    private static DateTime? ExtractTokenExpiration(string token)
    {
        try
        {
            var handler = new JwtSecurityTokenHandler();
            if (!handler.CanReadToken(token))
                return null;

            var jwtToken = handler.ReadJwtToken(token);
            // ValidTo is the token's expiry in UTC, matching the DateTime.UtcNow comparison in
            // IsTokenValid. A token without that claim gives DateTime.MinValue, which IsTokenValid
            // always rejects.
            return jwtToken.ValidTo;
        }
        catch
        {
            // A malformed token yields a null expiry instead of an exception.
            return null;
        }
    }
}
