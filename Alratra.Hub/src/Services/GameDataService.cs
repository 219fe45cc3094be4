/*
 * Removes a game's install and wipes its saved data, which lives in two places: a folder named
 * after the game id inside each profile directory under ProfilesRoot, and web storage tied to the
 * game's origin host. Folders are deleted directly. Web storage is cleared at once when possible,
 * and otherwise a reset is requested from GameStorageResets for the next start.
 */
using Microsoft.Extensions.Logging;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Services;

namespace Alratra.Hub.Services;

// Uninstalling a game and clearing its saved data.
public sealed class GameDataService(GamePackageInstaller installer,
    GameStorageResets storageResets, ProfileStore profiles, ILogger<GameDataService> logger)
{
    public bool Uninstall(InstalledGame game)
    {
        bool removed = installer.Uninstall(game.Id);
        logger.LogInformation("Uninstalled {Id} {Version}: {Removed}", game.Id, game.Version, removed);
        return removed;
    }

    public async Task ClearSavedDataAsync(InstalledGame game)
    {
        int deletedFolders = 0;
        // With no profiles root there are no save folders to delete, but the web storage step
        // still runs.
        if (Directory.Exists(profiles.ProfilesRoot))
        {
            foreach (string root in Directory.EnumerateDirectories(profiles.ProfilesRoot))
            {
                string folder = Path.Combine(root, game.Id);
                if (!Directory.Exists(folder))
                    continue;
                // Caught per folder so that one locked folder does not stop the rest; only IO and
                // access errors are swallowed, and any other exception propagates.
                try
                {
                    Directory.Delete(folder, true);
                    deletedFolders++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    logger.LogWarning(ex, "Could not delete the save folder {Folder}", folder);
                }
            }
        }

        // When the web storage cannot be cleared right now, the wipe waits for the
        // next start instead.
        string host = GameOrigin.HostFor(game.Id);
        bool cleared = await TryClearOriginNowAsync(host).ConfigureAwait(false);
        if (!cleared)
            storageResets.Request(game.Id);

        // The folder count includes only folders that were actually deleted.
        logger.LogInformation("Cleared saved data of {Id}: {Folders} save folder(s), web storage {When}",
            game.Id, deletedFolders, cleared ? "now" : "on next start");
    }

    // Best effort, the caller schedules a reset when this returns false.
    private Task<bool> TryClearOriginNowAsync(string host) => Task.FromResult(false);
}
