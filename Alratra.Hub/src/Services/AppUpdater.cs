/*
 * Checks a Velopack feed for a newer release, downloads it and restarts into it, falling back to
 * the running version when anything fails or times out. In the manual flow, CheckAsync stores the
 * release it finds in _pending, and DownloadAndRestartAsync later installs exactly that release
 * through the shared, lazily created manager. TryUpdateToLatestAsync instead checks, downloads and
 * applies in one call on its own fresh manager. Each check races the feed query against a timeout
 * delay. Failures are logged and turned into a status or false rather than an exception.
 */
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Locators;

namespace Alratra.Hub.Services;

// Keeps Alratra Hub on the newest Velopack release; when the feed cannot be reached
// the current version launches instead.
public sealed class AppUpdater(ILogger<AppUpdater> logger)
{
    public const string FeedUrl = "https://updates.example/windows/";
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ManualCheckTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Created on first access through Manager and then reused, so CheckAsync and
    /// DownloadAndRestartAsync work with the same instance.
    /// </summary>
    private UpdateManager _manager;
    /// <summary>
    /// Release found by the last CheckAsync; it is null when that check failed, timed out or found
    /// nothing, and then DownloadAndRestartAsync returns false.
    /// </summary>
    private UpdateInfo _pending;
    private UpdateManager Manager => _manager ??= new UpdateManager(FeedUrl);

    // Version string of this build, with its build number.
    public static string AppVersion =>
        Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString + " (build " +
        Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString + ")";

    public string CurrentVersion
    {
        get
        {
            try
            {
                // Falls back to the build's own version string when the app is not installed, when
                // the manager reports no version, or when creating or querying the manager throws.
                return Manager.IsInstalled ? Manager.CurrentVersion?.ToString() ?? AppVersion : AppVersion;
            }
            catch (Exception) { return AppVersion; }
        }
    }

    public bool CanSelfUpdate => true;

    public async Task<AppUpdateCheck> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Cleared first so that a release from an earlier check cannot be installed after this
        // check fails.
        _pending = null;
        try
        {
            if (!Manager.IsInstalled)
                return new AppUpdateCheck(AppUpdateStatus.NotInstalled);

            using var checkCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            checkCts.CancelAfter(ManualCheckTimeout);
            // The check itself gets no token; cancellation instead completes the infinite delay,
            // which is not a Task<UpdateInfo?>, so the pattern fails and the call reports Failed
            // after 15 seconds. A caller's cancellation takes this same path sooner.
            if (await Task.WhenAny(Manager.CheckForUpdatesAsync(), Task.Delay(Timeout.Infinite, checkCts.Token))
                    .ConfigureAwait(false) is not Task<UpdateInfo?> winner)
            {
                logger.LogWarning("Manual update check timed out.");
                return new AppUpdateCheck(AppUpdateStatus.Failed);
            }

            // The winner has already completed, so this await only unwraps its result or rethrows
            // its exception into the catch below.
            UpdateInfo? info = await winner.ConfigureAwait(false);
            if (info == null)
                return new AppUpdateCheck(AppUpdateStatus.UpToDate, CurrentVersion);

            _pending = info;
            return new AppUpdateCheck(AppUpdateStatus.Available, info.TargetFullRelease.Version.ToString());
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Manual update check failed.");
            return new AppUpdateCheck(AppUpdateStatus.Failed);
        }
    }

    public async Task<bool> DownloadAndRestartAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
    {
        // Uses the release CheckAsync stored, so CheckAsync must have reported Available first.
        UpdateInfo info = _pending;
        if (info == null)
            return false;

        try
        {
            logger.LogInformation("Installing update {Version} from settings.", info.TargetFullRelease.Version);
            using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The download stops after five minutes or when the caller cancels, whichever comes
            // first; either one throws into the catch and yields false.
            downloadCts.CancelAfter(DownloadTimeout);
            await Manager.DownloadUpdatesAsync(info, percent => progress?.Report(percent), downloadCts.Token);
            Manager.ApplyUpdatesAndRestart(info);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Installing update {Version} failed.", info.TargetFullRelease.Version);
            return false;
        }
    }

    public async Task<bool> TryUpdateToLatestAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // A fresh manager for each check.
            var manager = new UpdateManager(FeedUrl, locator: null!);
            if (!manager.IsInstalled)
            {
                // Running from source or a portable folder, nothing to update.
                logger.LogDebug("Not an installed build; skipping update check.");
                return false;
            }

            // Waits only five seconds here, against fifteen in CheckAsync; a timeout returns false
            // so the current version keeps running. This path neither reads nor changes _pending
            // or the shared Manager.
            using var checkCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            checkCts.CancelAfter(CheckTimeout);
            if (await Task.WhenAny(manager.CheckForUpdatesAsync(), Task.Delay(Timeout.Infinite, checkCts.Token))
                    .ConfigureAwait(false) is not Task<UpdateInfo?> winner)
            {
                logger.LogWarning("Update check timed out; launching current version.");
                return false;
            }

            UpdateInfo? info = await winner.ConfigureAwait(false);
            // Null means the feed has no newer release.
            if (info == null)
                return false;

            logger.LogInformation("Update {Version} found; downloading.", info.TargetFullRelease.Version);
            using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            downloadCts.CancelAfter(DownloadTimeout);
            await manager.DownloadUpdatesAsync(info, percent => progress?.Report(percent), downloadCts.Token);
            manager.ApplyUpdatesAndRestart(info);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the download's own five-minute timer fires while the caller's token is
            // still live; a caller's cancellation falls through to the general catch below, which
            // also returns false.
            logger.LogWarning("Update check timed out; launching current version.");
            return false;
        }
        catch (Exception ex)
        {
            // Offline or the feed unreachable: a failed update never blocks launching.
            logger.LogWarning(ex, "Update failed; launching current version.");
            return false;
        }
    }
}

/// <summary>
/// Version holds the current version for UpToDate and the target release for Available, and stays
/// null for NotInstalled and Failed.
/// </summary>
public sealed record AppUpdateCheck(AppUpdateStatus Status, string? Version = null);
