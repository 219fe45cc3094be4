/*
 * Wraps an InstalledGame in a view whose handler does the platform work: SetPaused and Reload
 * forward named commands to the handler and do nothing until one is attached. The internal Request
 * methods turn calls from inside the assembly into ExitRequested or MenuRequested events, or into
 * calls of the host-assigned PlayerSetup, TextInput and Profile delegates.
 */
using Alratra.Hub.Core.Input;
using Alratra.Hub.Core.Models;

namespace Alratra.Hub.Controls;

public sealed class GameWebView : View
{
    public GameWebView(InstalledGame game)
    {
        Game = game;
    }

    public InstalledGame Game { get; }
    public event EventHandler? ExitRequested;
    public event EventHandler? MenuRequested;

    public Func<int, Task<PlayerSetupOutcome>>? PlayerSetup { get; set; }

    public Func<TextInputRequest, Action<string>, CancellationToken, Task<TextInputResult>>? TextInput
    {
        get;
        set;
    }

    public Func<HostProfile>? Profile { get; set; }

    public void SetPaused(bool paused)
    {
        Handler?.Invoke("SetPaused", paused);
    }

    public void Reload()
    {
        Handler?.Invoke("Reload");
    }

    internal void RequestExit()
    {
        ExitRequested?.Invoke(this, EventArgs.Empty);
    }

    internal void RequestMenu()
    {
        MenuRequested?.Invoke(this, EventArgs.Empty);
    }

    internal Task<PlayerSetupOutcome> RequestPlayersAsync(int count)
    {
        // An unassigned PlayerSetup, or one returning a null task, yields a completed Cancelled
        // outcome, so callers get a task to await rather than null.
        return PlayerSetup?.Invoke(count) ?? Task.FromResult(PlayerSetupOutcome.Cancelled);
    }

    internal Task<TextInputResult> RequestTextAsync(
        TextInputRequest request,
        Action<string> changed,
        CancellationToken ct)
    {
        return TextInput?.Invoke(request, changed, ct) ?? Task.FromResult(TextInputResult.Cancelled);
    }

    internal HostProfile? CurrentProfile()
    {
        return Profile?.Invoke();
    }
}
