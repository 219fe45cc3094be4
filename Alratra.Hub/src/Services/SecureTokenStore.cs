using Alratra.Hub.Core.Store;

namespace Alratra.Hub.Services;

/// <summary>
/// Stores the marketplace session in the platform keystore (see <see cref="SecureStorage"/>):
/// Android Keystore, iOS Keychain, Windows DPAPI. The refresh token in here outlives the
/// access token, so it must not sit in cleartext preferences where a root dump or a backup
/// could lift it.
/// </summary>
public sealed class SecureTokenStore : ITokenStore
{
    private const string Key = "alratra.marketplace.session";

    /// <summary>
    /// Resolves to null when no session has been saved yet.
    /// </summary>
    public Task<string?> LoadAsync() => SecureStorage.Default.GetAsync(Key);

    public Task SaveAsync(string json) => SecureStorage.Default.SetAsync(Key, json);

    public Task ClearAsync()
    {
        // Remove is synchronous, so a completed task is returned to satisfy the async interface.
        SecureStorage.Default.Remove(Key);
        return Task.CompletedTask;
    }
}
