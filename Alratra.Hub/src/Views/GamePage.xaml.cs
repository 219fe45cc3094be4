using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Alratra.Hub.Controls;
using Alratra.Hub.Core.Input;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Play;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Services.Input;

namespace Alratra.Hub.Views;

/// <summary>
/// Hosts an installed game: the runtime view filling the screen, with native overlays
/// for seating local co-op players and for the on-screen keyboard.
///
/// A pause menu (Esc, the Back button on any controller, or the game's own menu request)
/// offers Resume, Reassign controllers, Reload, and Exit. For as long as it is up, every
/// device's input is held back from the game.
/// </summary>
public partial class GamePage : ContentPage, IQueryAttributable
{
    // Several presses arriving together toggle the menu only once.
    // 200 ms is nobody's two deliberate presses.
    static readonly TimeSpan ToggleDebounce = TimeSpan.FromMilliseconds(200);

    public const string Route = "game";

    /// <summary>Query key for the game to run.</summary>
    public const string GameParameter = "game";

    const float StickThreshold = 0.6f;

    readonly GameInputService _input;
    readonly ProfileStore _profiles;
    readonly DeviceAgent _agent;
    readonly PlaySessionTracker _sessions;

    readonly PlayerJoinOverlay _joinOverlay = new();

    readonly PauseMenuOverlay _menu = new();

    readonly OnScreenKeyboard _keyboard = new();

    readonly Dictionary<string, int> _stickDirections = new();

    InstalledGame? _game;
    GameWebView? _view;
    ExitGesture? _exitGesture;
    PlayerJoinSession? _joinSession;
    IDisposable? _menuHold;
    DateTime _lastToggle;
    bool _listening;
    bool _leaving;

    public GamePage(
        GameInputService input,
        ProfileStore profiles,
        DeviceAgent agent,
        PlaySessionTracker sessions)
    {
        _input = input;
        _profiles = profiles;
        _agent = agent;
        _sessions = sessions;

        InitializeComponent();

        _menu.Chosen += OnMenuChosen;
    }

    /// <summary>True while the pause menu is up and holding every device's input at the door.</summary>
    bool IsPaused => _menuHold != null;

    /// <summary>The most participants this game can seat, clamped to a sane joinable range.</summary>
    int MaxPlayers => Math.Max(1, Math.Min(GameInputService.MaxPlayers, _game?.Manifest.Players?.Max ?? GameInputService.MaxPlayers));

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Only the first game handed to this page is taken.
        if (_game is not null ||
            !query.TryGetValue(GameParameter, out var value) ||
            value is not InstalledGame game)
        {
            return;
        }

        _game = game;
        Title = game.Name;

        // A page takes only one game, so the view is built once here and reused across every later
        // OnAppearing on this page.
        var view = _view = new GameWebView(game);
        view.ExitRequested += (_, _) => Leave();
        view.MenuRequested += (_, _) => OnMenuRequested();
        view.PlayerSetup = RequestPlayersAsync;
        view.TextInput = RequestTextAsync;

        // The signed-in account the runtime hands straight to the game.
        view.Profile = () =>
        {
            var account = _profiles.Current;
            return account is null
                ? null
                : new HostProfile(account.AccountId.ToString(), account.UserName, account.Name);
        };

        Content = new Grid { Children = { view, _menu, _joinOverlay, _keyboard } };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

#if WINDOWS
        GameScreen.Enter(_game?.Manifest.Orientation);
#endif

        // A development build is neither reported as running nor logged as played.
        if (_game is { IsDevelopment: false })
        {
            _agent.SetRunning(_game);

            _sessions.StartAsync(_game);
        }

        // The gesture is disposed and nulled on each disappearance, so ??= rebuilds it on every
        // return while keeping one per appearance.
        _exitGesture ??= new ExitGesture(_input, Dispatcher, includeEscape: false, Leave);

        // OnAppearing runs again each time a pushed page is popped; the flag keeps the handlers
        // from being attached twice and firing each press twice.
        if (!_listening)
        {
            _listening = true;
            _input.ButtonChanged += OnButtonChanged;
            _input.AxesChanged += OnAxesChanged;
            _input.KeyChanged += OnKeyChanged;
        }
    }

    protected override void OnDisappearing()
    {
        // Leaving while a box is up has to hand the reply back, or
        // the game's call is left waiting on a dead page.
        _keyboard.Cancel();
        // Cancelling completes the join's task, and RunJoinScreenAsync then hides the overlay and
        // clears _joinSession in its finally block.
        _joinSession?.Cancel();
        // Releases the input hold, so a page that leaves while paused does not keep every device's
        // input held back from the game.
        CloseMenu();

        if (_listening)
        {
            _listening = false;
            _input.ButtonChanged -= OnButtonChanged;
            _input.AxesChanged -= OnAxesChanged;
            _input.KeyChanged -= OnKeyChanged;
        }

        _exitGesture?.Dispose();
        _exitGesture = null;

        // Back to the hub. The runtime view stays loaded on a stack push
        // and is dropped only on a real exit, below.
#if WINDOWS
        GameScreen.Exit();
#endif
        // Sent even for a development build, which was never reported as running; clearing is
        // harmless there.
        _agent.SetRunning(null);

        base.OnDisappearing();
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);

        // Leaving the route for good, rather than pushing another page over it.
        if (!Navigation.NavigationStack.Contains(this))
        {
            // Disconnect the handler synchronously, before dropping the reference.
            _view?.Handler?.DisconnectHandler();
            // Dropping the view and the content ends the runtime; a page that comes back through
            // ApplyQueryAttributes would not rebuild it, because _game is already set.
            _view = null;
            Content = null;

            // Paired with StartAsync in OnAppearing; this runs only on a real exit, so a pushed
            // page in between stays part of the same session.
            _sessions.EndAsync();
        }
    }

    /// <summary>
    /// The system back button does what Esc does: cancel the on-screen keyboard or a join,
    /// lift the pause menu off the game, or open it. Leaving is an explicit Exit.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (_keyboard.IsOpen)
        {
            _keyboard.Cancel();
            return true;
        }

        if (_joinSession is not null)
        {
            _joinSession.Cancel();
            return true;
        }

        if (IsPaused)
        {
            Resume();
            return true;
        }

        if (_view is not null && _game is not null && !_leaving)
        {
            Pause();
            return true;
        }

        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// The runtime is asking how many participants to admit; the join screen
    /// seats them, one per gamepad.
    /// </summary>
    async Task<PlayerSetupOutcome> RequestPlayersAsync(int count)
    {
        // A join is screen-owning too, so one that's already up can't be
        // stepped on — and one can't be opened over the pause menu.
        if (_joinSession is not null || IsPaused || _keyboard.IsOpen)
        {
            return PlayerSetupOutcome.Busy;
        }
        if (count < 1 || count > MaxPlayers)
        {
            return PlayerSetupOutcome.InvalidCount;
        }

        // Not enough gamepads connected to seat everyone.
        if (_input.GamepadCount < count)
        {
            return PlayerSetupOutcome.NotEnoughControllers;
        }

        return await RunJoinScreenAsync(count);
    }

    /// <summary>
    /// Runs the on-screen keyboard for the game that is asking: not while a join is running,
    /// and not over the pause menu, since either of those already owns who is steering.
    /// </summary>
    async Task<TextInputResult> RequestTextAsync(TextInputRequest request, Action<string> changed, CancellationToken ct)
    {
        // _view is null once the page has gone for good, so a late request gets Busy instead of a
        // keyboard opened over empty content.
        if (_joinSession is not null || IsPaused || _keyboard.IsOpen || _view is null || _leaving)
        {
            return TextInputResult.Busy;
        }

        try
        {
            var text = await _keyboard.ShowAsync(_input, request, true, changed, null, null, false, ct);

            return text is null
                ? TextInputResult.Cancelled
                : new TextInputResult(TextInputOutcome.Submitted, text);
        }
        finally
        {
            // Hand the keys back whichever way the box closed — committing, cancelling,
            // or being torn away by the page leaving.
            if (!_leaving)
            {
                _view?.Focus();
            }
        }
    }

    /// <summary>
    /// Runs the on-screen join until it completes, and reports how it ended.
    /// </summary>
    async Task<PlayerSetupOutcome> RunJoinScreenAsync(int count)
    {
        // _joinSession stays set for the whole join, and every input handler and menu check treats
        // a non-null value as "the join owns the screen".
        using var session = _joinSession = new PlayerJoinSession(_input, Dispatcher, count);

        _joinOverlay.Show(session, _input);
        try
        {
            return await session.Completion;
        }
        finally
        {
            _joinOverlay.Hide();
            // Cleared in finally so a cancelled or faulted join never leaves the page stuck
            // reporting a busy join.
            _joinSession = null;
        }
    }

    /// <summary>Esc, the Back button, or the game's own menu request, whichever gets there first.</summary>
    void ToggleMenu()
    {
        // Presses arriving together would open and straight shut the menu again,
        // so a second toggle within the debounce window is ignored.
        var now = DateTime.UtcNow;
        // _lastToggle starts at DateTime.MinValue, so the very first toggle is never swallowed.
        if (now - _lastToggle < ToggleDebounce)
        {
            return;
        }
        _lastToggle = now;

        if (IsPaused)
        {
            Resume();
        }
        else
        {
            Pause();
        }
    }

    /// <summary>
    /// Holds every device's input back from the game, pauses it, and shows the menu.
    /// </summary>
    void Pause()
    {
        if (IsPaused || _view is null || _game is null || _leaving || _keyboard.IsOpen)
        {
            return;
        }

        // The hold is taken before the menu is shown, so no press that opens or walks the menu
        // reaches the game as well.
        _menuHold = _input.HoldGameInput();
        _view.SetPaused(true);
        ShowMenu(PauseMenuItem.Resume);
    }

    void ShowMenu(PauseMenuItem selected)
    {
        // Stale stick directions from the last time the menu was up would swallow the first push
        // in that direction, so they are cleared.
        _stickDirections.Clear();
        _menu.Show(_game?.Name ?? string.Empty, _input.GamepadCount > 0, _game?.IsDevelopment ?? false, selected);
    }

    void Resume()
    {
        if (!IsPaused)
        {
            return;
        }

        CloseMenu();
        _view?.SetPaused(false);
        _view?.Focus();
    }

    void CloseMenu()
    {
        _menu.Hide();
        // Disposing the hold is what gives input back to the game, and IsPaused turns false only
        // once the field is null.
        _menuHold?.Dispose();
        _menuHold = null;
    }

    void OnMenuChosen(object? sender, PauseMenuItem item)
    {
        // A choice only counts while the menu is up and no join is running.
        if (!IsPaused || _joinSession is not null)
        {
            return;
        }

        switch (item)
        {
            case PauseMenuItem.Resume:
                Resume();
                break;

            case PauseMenuItem.ReassignControllers:
                ReassignControllers();
                break;

            case PauseMenuItem.ReloadGame:
                // Closing the menu releases the hold; focus goes back
                // to the view, the way Resume does it.
                CloseMenu();
                // The view stays unpaused after the reload; the reloaded game starts running again
                // with input returned.
                _view?.Reload();
                _view?.Focus();
                break;

            case PauseMenuItem.ExitGame:
                Leave();
                break;
        }
    }

    /// <summary>
    /// Seats everyone again without quitting. The join asks for as many players as are
    /// seated now, capped to what the game holds and what's plugged in. On success the
    /// game resumes; otherwise the menu returns with this entry selected.
    /// </summary>
    async void ReassignControllers()
    {
        if (_input.GamepadCount == 0)
        {
            return;
        }

        // Counts gamepads seated in slots 1 to 8; if none are seated this still asks for one
        // player, and never more than the game seats or the pads connected. Example: three seated,
        // MaxPlayers 2 and four pads gives 2.
        var players = Math.Clamp(
            _input.Devices.Count(d => d.Kind == InputDeviceKind.Gamepad && d.Player is > 0 and <= GameInputService.MaxPlayers),
            1,
            Math.Min(MaxPlayers, _input.GamepadCount));

        // Conceal the menu while the join screen is up.
        _menu.Conceal(concealed: true);

        // The hold stays in place during the join, so the game still gets no input while players
        // are being reseated.
        var outcome = await RunJoinScreenAsync(players);

        // The page may have left, or the menu closed, while the join ran.
        if (!IsPaused || _leaving)
        {
            return;
        }

        if (outcome == PlayerSetupOutcome.Assigned)
        {
            Resume();
        }
        else
        {
            ShowMenu(PauseMenuItem.ReassignControllers);
        }
    }

    void OnMenuRequested()
    {
        // While the on-screen keyboard is up, the game's menu request closes nothing.
        if (_keyboard.IsOpen)
        {
            return;
        }

        // A running join is cancelled instead of toggling the menu.
        if (_joinSession is not null)
        {
            _joinSession.Cancel();
        }
        else
        {
            ToggleMenu();
        }
    }

    void OnButtonChanged(object? sender, GamepadButtonEventArgs e)
    {
        // A join is screen-owning: it navigates, it confirms, and it cancels.
        // Letting any of that through would drive the pause menu under it —
        // walking it, closing it with the same A that seated someone.
        if (!e.Change.PressedChanged || !e.Change.IsPressed ||
            _joinSession is not null || _keyboard.IsOpen)
        {
            return;
        }

        // Back is handled before the IsPaused check because it both opens and closes the menu.
        if (e.Change.Button == GamepadButton.Select)
        {
            ToggleMenu();
            return;
        }

        // Every other button acts on the menu only while it is up.
        if (!IsPaused)
        {
            return;
        }

        switch (e.Change.Button)
        {
            case GamepadButton.DPadUp: _menu.Move(-1); break;
            case GamepadButton.DPadDown: _menu.Move(1); break;
            case GamepadButton.A: _menu.Choose(); break;
            // B and Start both close the menu, matching Esc and Backspace on a keyboard.
            case GamepadButton.B: Resume(); break;
            case GamepadButton.Start: Resume(); break;
        }
    }

    /// <summary>
    /// The left stick moves the menu one entry per push, not one per report, so holding one
    /// direction is a single press.
    /// </summary>
    void OnAxesChanged(object? sender, GamepadAxesEventArgs e)
    {
        if (!IsPaused || _joinSession is not null || _keyboard.IsOpen)
        {
            return;
        }

        var y = e.State.Axis(GamepadAxis.LeftY);
        // Below 0.6 in either direction counts as neutral, so a stick resting slightly off centre
        // never moves the selection.
        var direction = y <= -StickThreshold ? -1 : (y >= StickThreshold ? 1 : 0);

        // Each controller keeps its own last direction, so holding one stick does not block a push
        // from another.
        if (_stickDirections.GetValueOrDefault(e.Device.Id) == direction)
        {
            return;
        }
        _stickDirections[e.Device.Id] = direction;

        if (direction != 0)
        {
            _menu.Move(direction);
        }
    }

    void OnKeyChanged(object? sender, KeyInput e)
    {
        // The join owns the keyboard while it runs. Feeding it to the pause
        // menu as well would drive both at once.
        if (!e.IsDown || _joinSession is not null || _keyboard.IsOpen)
        {
            return;
        }

        // Escape toggles the pause menu.
        if (e.Code == "Escape")
        {
            // A held Escape repeats; acting only on the first press keeps it from toggling the
            // menu open and shut.
            if (!e.IsRepeat)
            {
                ToggleMenu();
            }
            return;
        }

        // Every other key acts on the menu only while it is up.
        if (!IsPaused)
        {
            return;
        }

        switch (e.Code)
        {
            case "ArrowUp":
            case "KeyW":
                _menu.Move(-1);
                break;

            case "KeyS":
            case "ArrowDown":
                _menu.Move(1);
                break;

            case "Enter":
            case "Space":
            case "NumpadEnter":
                if (!e.IsRepeat)
                {
                    _menu.Choose();
                }
                break;

            case "Backspace":
                if (!e.IsRepeat)
                {
                    Resume();
                }
                break;
        }
    }

    async void Leave()
    {
        // Returning when another page is on top keeps a late exit request from popping some other
        // page.
        if (_leaving || Shell.Current?.CurrentPage != this)
        {
            return;
        }
        _leaving = true;

        try
        {
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception)
        {
            // Extremely unlikely, but a stuck guard would leave the player
            // unable to escape it.
            _leaving = false;
        }
    }
}
