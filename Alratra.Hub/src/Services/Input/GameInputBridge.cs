using Alratra.Hub.Core.Input;

namespace Alratra.Hub.Services.Input;

/// <summary>
/// The Game Input host: speaks the browser window's input protocol, answering
/// the page's requests and posting gamepad and device changes to it while it
/// is connected.
/// </summary>
public sealed class GameInputBridge : IDisposable
{
    private readonly GameInputService _input;
    private readonly string _platform;
    private readonly Action<string> _post;
    private readonly Action _exit;
    private readonly Action _menu;
    private readonly Func<int, Task<PlayerSetupOutcome>> _requestPlayers;
    private readonly Func<TextInputRequest, Action<string>, CancellationToken, Task<TextInputResult>> _requestText;
    private readonly Func<HostProfile?> _profile;
    private readonly IDisposable _capture;

    // Connected means the page has sent init: only then are input changes and
    // answers posted to it.
    private bool _connected;

    // One player setup at a time, so a second request is refused at once
    // rather than left waiting for the one already being answered.
    private bool _requestingPlayers;

    /// <summary>
    /// Non-null only while a text input is open; it doubles as the busy flag for new requests.
    /// </summary>
    private CancellationTokenSource? _textInput;

    // Counts documents, so an answer that arrives after the page was reset or
    // disposed is not posted to the next one.
    private int _document;

    public GameInputBridge(
        GameInputService input,
        string platform,
        Action<string> post,
        Action exit,
        Func<int, Task<PlayerSetupOutcome>> requestPlayers,
        Action menu,
        Func<TextInputRequest, Action<string>, CancellationToken, Task<TextInputResult>> requestText,
        Func<HostProfile?>? profile = null)
    {
        _requestText = requestText;
        _profile = profile ?? (() => null);
        _input = input;
        _platform = platform;
        _post = post;
        _exit = exit;
        _requestPlayers = requestPlayers;
        _menu = menu;
        _input.DeviceChanged += OnDeviceChanged;
        _input.ButtonChanged += OnButtonChanged;
        _input.AxesChanged += OnAxesChanged;
        _input.KeyChanged += OnKeyChanged;
        _input.PlayersChanged += OnPlayersChanged;
        // The capture lives as long as the bridge and is released only in Dispose, not on Reset.
        _capture = _input.Capture(false, true);
    }

    /// <summary>
    /// Forgets the current page: pending answers are dropped and an open text
    /// input is cancelled. The capture stays open.
    /// </summary>
    public void Reset()
    {
        _connected = false;
        // Bumping the counter makes every answer still in flight see a different document and drop
        // its post.
        _document++;
        _textInput?.Cancel();
    }

    /// <summary>
    /// Tells the connected page it is paused or resumed. On resume the current
    /// players are posted again before the pause report.
    /// </summary>
    public void SetPaused(bool paused)
    {
        if (!_connected) return;
        if (paused)
        {
            _post(InputProtocol.Pause(true));
        }
        else
        {
            // Players are posted before the resume so the page already has current seats when it
            // starts again.
            _post(InputProtocol.Players(_input.Devices.Select(d => (d, _input.StateOf(d)))));
            _post(InputProtocol.Pause(false));
        }
    }

    public void HandleMessage(string json)
    {
        var request = InputProtocol.ParseRequest(json);
        // Messages that do not parse as a request are ignored with no reply.
        if (request is null) return;

        switch (request.Type)
        {
            case "init":
                _connected = true;
                _post(InputProtocol.Hello(
                    _platform,
                    false,
                    GameInputService.HasPhysicalKeyboard(),
                    _input.Devices.Select(d => (d, _input.StateOf(d))),
                    _profile()));
                return;
            case "vibrate":
                // Vibrate is honoured even before init.
                _input.Vibrate(request.Player, TimeSpan.FromMilliseconds(request.DurationMs), request.Strength);
                return;
            case "players":
                // Requests from a page that has not sent init get no answer at all.
                if (_connected) RequestPlayers(request.Id, request.Count);
                return;
            case "keyboard":
                if (request.TextInput is { } text && _connected) RequestText(request.Id, text);
                return;
            // The page may close the text input itself.
            case "keyboardClose":
                _textInput?.Cancel();
                return;
            case "menu":
                _menu();
                return;
            // Exit is honoured whether or not the page has connected.
            case "exit":
                _exit();
                return;
        }
    }

    public void Dispose()
    {
        _connected = false;
        _document++;
        _textInput?.Cancel();
        _input.PlayersChanged -= OnPlayersChanged;
        _input.DeviceChanged -= OnDeviceChanged;
        _input.ButtonChanged -= OnButtonChanged;
        _input.AxesChanged -= OnAxesChanged;
        _input.KeyChanged -= OnKeyChanged;
        _capture.Dispose();
    }

    // The page is awaiting the answer, so one always goes back: a request made
    // while another is open is refused at once, and a failure reads as
    // cancelled.
    private async void RequestPlayers(int id, int count)
    {
        // The refusal is posted at once so the page's pending request is not left waiting.
        if (_requestingPlayers)
        {
            _post(InputProtocol.Assign(id, PlayerSetupOutcome.Busy));
            return;
        }

        // Captured before the await; compared afterwards to tell whether the page was reset
        // meanwhile.
        var document = _document;
        _requestingPlayers = true;
        PlayerSetupOutcome outcome;
        try
        {
            outcome = await _requestPlayers(count);
        }
        catch (Exception)
        {
            outcome = PlayerSetupOutcome.Cancelled;
        }
        finally
        {
            // Cleared in finally so a throwing setup does not block every later request.
            _requestingPlayers = false;
        }

        // For example, a request made in document 3 whose answer arrives after Reset made it 4 is
        // dropped.
        if (_connected && document == _document)
        {
            _post(InputProtocol.Assign(id, outcome));
        }
    }

    // Like players: the page is awaiting the answer. A request made while a
    // text input is open is refused as busy, and the wait is tied to this
    // document so that leaving can cancel it.
    private async void RequestText(int id, TextInputRequest request)
    {
        if (_textInput is not null)
        {
            _post(InputProtocol.KeyboardResult(id, TextInputResult.Busy));
            return;
        }

        var document = _document;
        // The source is assigned to the field before the await so keyboardClose, Reset and Dispose
        // can cancel it.
        using var cancel = _textInput = new CancellationTokenSource();
        TextInputResult outcome;
        try
        {
            outcome = await _requestText(
                request,
                text =>
                {
                    // Partial text is also checked per document, so typing after leaving never
                    // reaches the next page.
                    if (_connected && document == _document)
                        _post(InputProtocol.KeyboardInput(id, text));
                },
                cancel.Token);
        }
        catch (Exception)
        {
            // Cancellation and any other failure both reach the page as Cancelled.
            outcome = TextInputResult.Cancelled;
        }
        finally
        {
            // Cleared before the result is posted, so the page can open another text input as soon
            // as it hears back.
            _textInput = null;
        }

        if (_connected && document == _document)
            _post(InputProtocol.KeyboardResult(id, outcome));
    }

    private void OnPlayersChanged(object? sender, EventArgs e)
    {
        if (_connected) _post(InputProtocol.Players(_input.Devices.Select(d => (d, _input.StateOf(d)))));
    }

    private void OnDeviceChanged(object? sender, DeviceChangedEventArgs e)
    {
        if (_connected) _post(InputProtocol.Device(e.Device, e.Connected));
    }

    // While game input is held only releases go through, so the page is not
    // left believing a button is down. Start and Guide are never posted.
    private void OnButtonChanged(object? sender, GamepadButtonEventArgs e)
    {
        // True when the change should be posted; a press while input is held is withheld but its
        // release still goes through.
        var shouldPost = _connected
                         && (!_input.IsGameInputHeld || !e.Change.IsPressed)
                         && e.Change.Button is not (GamepadButton.Start or GamepadButton.Home);
        if (shouldPost) _post(InputProtocol.Button(e.Device, e.Change));
    }

    private void OnAxesChanged(object? sender, GamepadAxesEventArgs e)
    {
        // Axes are withheld entirely while game input is held.
        if (_connected && !_input.IsGameInputHeld)
            _post(InputProtocol.Axes(e.Device, e.State));
    }

    // Keyboard input is not posted to the page.
    private void OnKeyChanged(object? sender, KeyInput e)
    {
    }
}
