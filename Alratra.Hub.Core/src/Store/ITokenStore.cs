namespace Alratra.Hub.Core.Store;

/// <summary>
/// Where a machine's sign-in token is kept between games.
/// </summary>
public interface ITokenStore
{
    /// <summary>The stored JSON, or null when this box has no token at all yet.</summary>
    Task<string?> LoadAsync();

    /// <summary>Replaces the token.</summary>
    Task SaveAsync(string json);

    /// <summary>Forgets it, so the next game has to sign in again.</summary>
    Task ClearAsync();
}
