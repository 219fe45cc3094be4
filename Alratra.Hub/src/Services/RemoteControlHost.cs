using Microsoft.Extensions.Logging;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Play;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Views;

namespace Alratra.Hub.Services;

/// <summary>
/// Drives the UI from marketplace commands. The agent runs for the app's whole lifetime,
/// including while the game is on screen, so these handlers marshal onto the main thread
/// themselves rather than assume the connection's thread, and navigation runs where it
/// always does.
/// </summary>
public sealed class RemoteControlHost
{
    private readonly DeviceAgent _agent;
    private readonly IGameLibrary _library;
    private readonly PlaySessionTracker _sessions;
    private readonly ILogger<RemoteControlHost> _logger;
    private bool _started;

    public RemoteControlHost(DeviceAgent agent, IGameLibrary library, PlaySessionTracker sessions,
                             ILogger<RemoteControlHost> logger)
    {
        _agent = agent;
        _library = library;
        _sessions = sessions;
        _logger = logger;
    }

    /// <summary>Idempotent: the agent connects once, at startup.</summary>
    public void Start()
    {
        if (_started) return;
        // Set before wiring handlers so a second Start cannot subscribe them twice and launch each
        // game twice.
        _started = true;

        // Agent events can fire on the connection's thread; navigation must run on the main
        // thread.
        _agent.LaunchRequested += (_, id) => MainThread.BeginInvokeOnMainThread(() => _ = LaunchAsync(id));
        _agent.StopRequested += (_, _) => MainThread.BeginInvokeOnMainThread(() => _ = StopAsync());

        // Attribute any session an unclean exit left behind before opening a new one, so the
        // device never reports two games played at once.
        _sessions.RecoverAsync();

        // The agent starts only after both handlers are attached, so no command arriving at
        // connect is lost.
        _agent.Start();
    }

    /// <summary>Runs on the main thread (Start marshals it there). Unwinds the navigation stack
    /// to the root and opens the requested installed game.</summary>
    private async Task LaunchAsync(string packageId)
    {
        try
        {
            var shell = Shell.Current;
            if (shell is null) return;

            var installed = await _library.GetInstalledGamesAsync();
            // Package ids are matched case-insensitively, so a remote id differing only in case
            // still finds the game.
            var game = installed.FirstOrDefault(g => string.Equals(g.Id, packageId, StringComparison.OrdinalIgnoreCase));
            if (game is null || !game.CanLaunch)
            {
                _logger.LogWarning("Remote launch of {PackageId}: not installed or has no entry file", packageId);
                return;
            }

            // A single ".." would pop back to the GamePage under GamePage itself (a device that
            // launched, stopped and launched again without the game closing), which the next page
            // would then be pushed on top of  -  leaving it unreachable and its scene playing.
            while (shell.Navigation.NavigationStack.Count > 1)
                await shell.GoToAsync("..");
            // The game is passed as a navigation parameter, so GamePage receives the object
            // already resolved rather than an id.
            await shell.GoToAsync("game", new ShellNavigationQueryParameters { ["game"] = game });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Remote launch of {PackageId} failed", packageId);
        }
    }

    /// <summary>The same path the in-game back button takes (see GamePage.OnSystemBack), which
    /// also ends the play session. GoToAsync waits for any transition, so a stop that arrives
    /// while another page is animating in still lands.</summary>
    private async Task StopAsync()
    {
        try
        {
            // Does nothing unless a game page is showing, so a stop sent while browsing cannot pop
            // an unrelated page.
            if (Shell.Current is { CurrentPage: GamePage } shell)
                await shell.GoToAsync("..");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Remote stop failed");
        }
    }
}
