using Microsoft.Extensions.Logging;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Play;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Store;

namespace Alratra.Hub.Services;

/// <summary>
/// Destructive device cleanup, delegating each concern to the service that owns it: games
/// (removal and save wipe), marketplace sign-in, named profiles, and Developer mode - so a
/// reset can never leave some of that state missing and the rest still set up.
/// </summary>
public sealed class DeviceResetService
{
    private readonly IGameLibrary _library;
    private readonly GameDataService _gameData;
    private readonly Core.Services.GamePackageInstaller _installer;
    private readonly ProfileStore _profiles;
    private readonly MarketplaceClient _client;
    private readonly PlaySessionStore _sessions;
    private readonly DeveloperMode _developerMode;
    private readonly ILogger<DeviceResetService> _logger;

    public DeviceResetService(IGameLibrary library, GameDataService gameData, Core.Services.GamePackageInstaller installer,
                              ProfileStore profiles, MarketplaceClient client, PlaySessionStore sessions,
                              DeveloperMode developerMode, ILogger<DeviceResetService> logger)
    {
        _library = library;
        _gameData = gameData;
        _installer = installer;
        _profiles = profiles;
        _client = client;
        _sessions = sessions;
        _developerMode = developerMode;
        _logger = logger;
    }

    /// <summary>Uninstalls every installed game. Returns the names of any package that could
    /// not be removed.</summary>
    public async Task<IReadOnlyList<string>> DeleteAllGamesAsync()
    {
        var failed = new List<string>();
        var removed = 0;

        // One failed uninstall does not stop the loop; its name is collected and the rest are
        // still removed.
        foreach (var game in await _library.GetInstalledGamesAsync().ConfigureAwait(false))
        {
            if (_installer.Uninstall(game.Id))
                removed++;
            else
                failed.Add(game.Name);
        }

        _logger.LogInformation("Deleted all games: {Removed} uninstalled, {Failed} failed ({Names})",
            removed, failed.Count, string.Join(", ", failed));
        // An empty list means every installed game was uninstalled.
        return failed;
    }

    /// <summary>Returns device-local state to its first-run condition: all games and their
    /// saved data, the marketplace sign-in, the profiles, the play sessions and Developer mode
    /// settings. Returns the names of any game folder that could not be removed; every other
    /// step still ran.</summary>
    public async Task<IReadOnlyList<string>> DeleteEverythingAsync()
    {
        var failed = new List<string>();

        var installed = await _library.GetInstalledGamesAsync().ConfigureAwait(false);
        foreach (var game in installed)
        {
            // Saved data is cleared before the uninstall and regardless of its result, so a folder
            // that cannot be removed still loses its saves.
            await _gameData.ClearSavedDataAsync(game).ConfigureAwait(false);
            if (!_installer.Uninstall(game.Id))
                failed.Add(game.Name);
        }

        // Returns how many profile folders remain, which is only logged; a leftover does not add
        // to the returned failures.
        var profilesLeft = _profiles.DeleteAll();
        // Sign-out runs after the game and profile steps, so it is reached even when some game
        // folders failed.
        await _client.SignOutAsync().ConfigureAwait(false);
        // Returns the number of play sessions removed, used only in the log line below.
        var sessions = await _sessions.DeleteAllAsync().ConfigureAwait(false);
        _developerMode.Reset();

        _logger.LogInformation("Erased all user data and games: {Failed} game folder(s) failed ({Names}), " +
            "{ProfilesLeft} profile folder(s) left, {Sessions} play session(s) removed",
            failed.Count, string.Join(", ", failed), profilesLeft, sessions);
        // Only game folder failures are reported to the caller; profile leftovers appear in the
        // log alone.
        return failed;
    }
}
