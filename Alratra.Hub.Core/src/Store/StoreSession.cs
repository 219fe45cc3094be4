using System;
using System.Text.Json;
using System.Threading.Tasks;
using Alratra.Contracts.Api;

namespace Alratra.Hub.Core.Store;

/// <summary>
/// The hub's session with the store server.
///
/// Holds the server URL, the access/refresh token pair and — once signed in — the
/// account. It persists across app restarts through <see cref="ITokenStore"/>.
/// </summary>
public sealed class StoreSession
{
    private readonly ITokenStore _storage;
    private readonly string _defaultServerUrl;
    private StoredSession _state;
    private bool _loaded;

    public StoreSession(ITokenStore store, string defaultServerUrl)
    {
        _storage = store;
        _defaultServerUrl = defaultServerUrl;
        // Starts signed out on the default server until LoadAsync replaces this state; a fresh
        // install never has tokens to restore.
        _state = new StoredSession(_defaultServerUrl, null, null, null, null, null);
    }

    /// <summary>The store server to talk to.</summary>
    public string ServerUrl => _state.ServerUrl;

    public string? AccessToken => _state.AccessToken;
    public string? RefreshToken => _state.RefreshToken;
    public UserDto? User => _state.User;

    /// <summary>
    /// True when there is a refresh token that has not expired. The refresh token is
    /// what keeps a session alive after the access token lapses.
    /// </summary>
    public bool IsSignedIn =>
        _state.RefreshToken is not null &&
        _state.RefreshTokenExpiresAt is { } expiry &&
        expiry > DateTimeOffset.UtcNow;

    /// <summary>True when the access token is present and not (about to be) expired.</summary>
    public bool HasFreshAccessToken =>
        _state.AccessToken is not null &&
        _state.AccessTokenExpiresAt is { } expiry &&
        expiry > DateTimeOffset.UtcNow.AddMinutes(1);

    /// <summary>Raised when the signed-in state or the user changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Loads the persisted session, if any. Safe to call repeatedly.</summary>
    public async Task LoadAsync()
    {
        // The flag is set before the await, so a second call made while the first is still reading
        // returns at once instead of loading twice.
        if (_loaded) return;
        _loaded = true;

        try
        {
            var raw = await _storage.LoadAsync().ConfigureAwait(false);
            if (raw is null) return;
            var loaded = JsonSerializer.Deserialize(raw, StoredSessionJsonContext.Default.StoredSession);
            if (loaded is not null)
                _state = loaded with
                {
                    ServerUrl = string.IsNullOrWhiteSpace(loaded.ServerUrl) ? _defaultServerUrl : loaded.ServerUrl,
                };
        }
        catch (Exception) { /* a corrupt store must not take the app down */ }
    }

    /// <summary>Points the hub at a different store server. Clears any signed-in session.</summary>
    public Task SetServerUrlAsync(string url)
    {
        url = url.Trim().TrimEnd('/');
        if (url == _state.ServerUrl) return Task.CompletedTask;
        // Tokens from one server mean nothing to another, so switching servers drops the whole
        // session along with the user.
        _state = new StoredSession(url, null, null, null, null, null);
        return PersistAsync();
    }

    /// <summary>
    /// Stores a token pair returned by the server.
    /// </summary>
    public Task ApplyAsync(TokenResponse tokens)
    {
        // Replaces both tokens and the user together; the server URL is kept.
        _state = _state with
        {
            AccessToken = tokens.AccessToken,
            AccessTokenExpiresAt = tokens.AccessTokenExpiresAt,
            RefreshToken = tokens.RefreshToken,
            RefreshTokenExpiresAt = tokens.RefreshTokenExpiresAt,
            User = tokens.User,
        };
        return PersistAsync();
    }

    /// <summary>Clears the session. Does <b>not</b> talk to the server.</summary>
    public Task SignOutAsync()
    {
        // Keeps the server URL so that signing out does not also reset which store the hub talks
        // to.
        _state = new StoredSession(_state.ServerUrl, null, null, null, null, null);
        return PersistAsync();
    }

    private async Task PersistAsync()
    {
        try
        {
            // Changed fires in the finally block, so listeners still see the new in-memory state
            // even when saving it fails; the exception still reaches the caller.
            await _storage.SaveAsync(JsonSerializer.Serialize(_state, StoredSessionJsonContext.Default.StoredSession)).ConfigureAwait(false);
        }
        finally { Changed?.Invoke(this, EventArgs.Empty); }
    }
}
