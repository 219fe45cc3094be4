using Alratra.Hub.Core.Models;

namespace Alratra.Hub.Core.Services;

/// <summary>
/// Finds the games on disk. The library screen calls this rather than reading files
/// itself, so that what a game looks like is decided in one place.
/// </summary>
public interface IGameLibrary
{
    /// <summary>Where installed games live.</summary>
    string GamesRoot { get; }

    /// <summary>
    /// The result is a read-only list. Implementations should stop when ct is cancelled.
    /// </summary>
    Task<IReadOnlyList<InstalledGame>> GetInstalledGamesAsync(CancellationToken ct = default);
}
