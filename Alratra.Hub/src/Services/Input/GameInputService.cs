using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Devices.Input;
using Windows.Gaming.Input;
using Windows.System;
using Windows.UI.Core;
using Alratra.Hub.Core.Input;

namespace Alratra.Hub.Services.Input;

/// <summary>
/// Native keyboard and gamepad capture for games.
///
/// Controllers that Windows routes through the gamepad class are read as gamepads.
/// Controllers that only the raw game controller class reports are listed with them, using a
/// fixed catalogue entry or a layout read from their button labels. Every controller is polled
/// on each rendered frame. Device arrivals and removals are handled on the main thread.
///
/// Keys come from the window's preview key events, so they are seen before the focused
/// control handles them.
/// </summary>
public sealed partial class GameInputService {
    /// <summary>Whether games read the keyboard natively rather than through the page.</summary>
    public const bool NativeKeyboardInGames = false;

    private const string KeyboardId = "windows:keyboard";
    private const float StickDeadzone = 0.15f;

    /// <summary>
    /// Counts both gamepad-class and raw controllers, since both are listed as gamepads.
    /// </summary>
    public int GamepadCount => _devices.Values.Count(d => d.Kind == InputDeviceKind.Gamepad);

    public IEnumerable<InputDevice> Devices =>
        _devices.Values
            // Controllers come first, in player order, and the keyboard follows them. A
            // controller without a player is listed after the ones that have a player.
            .OrderBy(d => d.Kind)
            .ThenBy(d => d.Player == 0 ? int.MaxValue : d.Player);

    public bool IsCapturing => _session is not null;

    /// <summary>
    /// Whether a captured key is suppressed before it reaches the web view.
    ///
    /// True when the current capture consumes the keyboard, or while an overlay holds input.
    /// </summary>
    public bool ConsumesKeyboard => (_session?.ConsumeKeyboard ?? false) || _overlayHolds > 0;

    /// <summary>
    /// Whether the player setup screen currently holds game input.
    ///
    /// True only while <see cref="BeginPlayerSetup"/>'s hold is open.
    /// </summary>
    public bool IsSettingUpPlayers => _setupHold is not null;

    /// <summary>Whether game input is held, either by player setup or by an overlay.</summary>
    public bool IsGameInputHeld => _setupHold is not null || _overlayHolds > 0;

    /// <summary>The keys currently held down.</summary>
    public IReadOnlyCollection<string> HeldKeys => _heldKeys;

    /// <summary>
    /// The number of players numbered by connection order. A controller that connects after
    /// all of these are taken gets a number above this range.
    /// </summary>
    public const int MaxPlayers = 8;

    public event EventHandler<DeviceChangedEventArgs>? DeviceChanged;
    public event EventHandler<GamepadButtonEventArgs>? ButtonChanged;
    public event EventHandler<GamepadAxesEventArgs>? AxesChanged;
    public event EventHandler<KeyInput>? KeyChanged;
    public event EventHandler? PlayersChanged;

    public IDisposable Capture(bool consumeKeyboard, bool reserveEscape = false) {
        bool wasActive = IsCapturing;
        // A new capture replaces the current one rather than stacking on it. The platform hooks
        // are attached only on the first capture, so handlers are never subscribed twice.
        _session = new Session(this, consumeKeyboard, reserveEscape);
        if (!wasActive) {
            StartPlatform();
        }
        return _session;
    }

    /// <summary>
    /// Whether the current capture keeps this key from the page. Only Escape can be kept,
    /// and only when the capture asked to keep it.
    /// </summary>
    public bool ReservesKey(string code) => code == "Escape" && (_session?.ReserveEscape ?? false);

    public GamepadState? StateOf(InputDevice device) =>
        _states.GetValueOrDefault(device.Id);

    /// <summary>The controller bound to a player, if there is one.</summary>
    public InputDevice? GamepadFor(int player) =>
        player <= 0 ? null : _devices.Values.FirstOrDefault(d => d.Kind == InputDeviceKind.Gamepad && d.Player == player);

    /// <summary>
    /// Opens the player setup screen's hold over game input. Closing the hold raises
    /// <see cref="PlayersChanged"/>.
    /// </summary>
    public IDisposable BeginPlayerSetup() {
        _setupHold = new PlayerSetupHold(this);
        return _setupHold;
    }

    /// <summary>
    /// Holds game input while a host overlay is open. Holds are counted, so overlays that
    /// overlap each keep their own hold.
    /// </summary>
    public IDisposable HoldGameInput() {
        _overlayHolds++;
        return new OverlayHold(this);
    }

    /// <summary>
    /// Assigns players in the order the devices were confirmed. The first device is player one.
    ///
    /// Without an assignment, a controller gets the lowest free player number when it connects.
    /// </summary>
    public void AssignPlayers(IReadOnlyList<string> deviceIds) {
        // The list order decides the numbers, so an id appearing twice keeps its later position.
        _assigned.Clear();
        for (int index = 0; index < deviceIds.Count; index++) {
            _assigned[deviceIds[index]] = index + 1;
        }
        _hasAssignment = true;

        // Copied to a list because entries are reassigned while the values are being enumerated.
        foreach (InputDevice device in _devices.Values.Where(d => d.Kind == InputDeviceKind.Gamepad).ToList()) {
            // Records are replaced whole. Controllers missing from the list lose their player and
            // are set to 0. Devices that connect later get their number from the same table.
            _devices[device.Id] = device with { Player = _assigned.GetValueOrDefault(device.Id) };
        }

        // While player setup is open, it raises PlayersChanged itself when it closes.
        if (_setupHold is null) {
            PlayersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Vibrates the controller a player holds. Does nothing when the player has none.</summary>
    public void Vibrate(int player, TimeSpan duration, double strength) {
        if (GamepadFor(player) is { } device) {
            Vibrate(device, duration, strength);
        }
    }

    /// <summary>Vibrates one connected controller. Keyboards do not vibrate.</summary>
    public void Vibrate(InputDevice device, TimeSpan duration, double strength) {
        if (_devices.ContainsKey(device.Id) && duration > TimeSpan.Zero && strength > 0) {
            VibratePlatform(device, duration, strength);
        }
    }

    private void Release(Session session) {
        // Only the latest capture releases. An earlier capture that it replaced does nothing.
        if (!ReferenceEquals(_session, session)) {
            return;
        }

        // Everything per-session is dropped here. A later capture therefore starts empty, relists
        // the devices that are present, and numbers them again from player one.
        _session = null;
        StopPlatform();
        _devices.Clear();
        // Keys still held at release are forgotten without a release event.
        _states.Clear();
        _heldKeys.Clear();
        _assigned.Clear();
        _hasAssignment = false;
    }

    private void EndPlayerSetup(PlayerSetupHold hold) {
        // Only the latest setup hold ends setup. A hold replaced by a newer BeginPlayerSetup does
        // nothing when it is disposed.
        if (!ReferenceEquals(_setupHold, hold)) {
            return;
        }

        _setupHold = null;
        PlayersChanged?.Invoke(this, EventArgs.Empty);
    }

    private InputDevice AddDevice(string id, InputDeviceKind kind, string name) {
        // Adding an id that already exists returns the listed device unchanged and raises no
        // event. This lets every key press call AddDevice for the keyboard.
        if (_devices.TryGetValue(id, out InputDevice? existing)) {
            return existing;
        }

        int player = 0;
        if (kind == InputDeviceKind.Gamepad) {
            if (_hasAssignment) {
                // With an assignment in place, a controller that was not confirmed in setup gets
                // 0, meaning no player. Devices then lists it after the numbered ones.
                player = _assigned.GetValueOrDefault(id);
            } else {
                HashSet<int> taken = _devices.Values
                    .Where(d => d.Kind == InputDeviceKind.Gamepad)
                    .Select(d => d.Player)
                    .ToHashSet();
                // Returns 0 when every number in range is taken, which the check below handles.
                // Numbers freed by a removed controller are reused, lowest first.
                player = Enumerable.Range(1, MaxPlayers).FirstOrDefault(p => !taken.Contains(p));
                if (player == 0) {
                    // This is reached only when players 1 to MaxPlayers are all taken. For
                    // example, with eight controllers and the keyboard listed, the ninth
                    // controller gets 8 + 9 = 17.
                    player = MaxPlayers + _devices.Count;
                }
            }
            // Only gamepads get a state entry. Button and axis reports need both tables, so they
            // are ignored for any id without a state.
            _states[id] = new GamepadState();
        }

        var device = new InputDevice(id, kind, string.IsNullOrWhiteSpace(name) ? DefaultName(kind) : name.Trim(), player);
        _devices[id] = device;
        DeviceChanged?.Invoke(this, new DeviceChangedEventArgs(device, true));
        return device;
    }

    private void RemoveDevice(string id) {
        if (!_devices.Remove(id, out InputDevice? device)) {
            return;
        }
        _states.Remove(id);
        DeviceChanged?.Invoke(this, new DeviceChangedEventArgs(device, false));
    }

    private void ReportButton(string id, GamepadButton button, float value) {
        if (_devices.TryGetValue(id, out InputDevice? device) && _states.TryGetValue(id, out GamepadState? state)) {
            ButtonChange? change = state.SetButton(button, value);
            if (change is { } c) {
                ButtonChanged?.Invoke(this, new GamepadButtonEventArgs(device, c));
            }
        }
    }

    private void ReportAxes(string id, float leftX, float leftY, float rightX, float rightY) {
        if (!_devices.TryGetValue(id, out InputDevice? device) || !_states.TryGetValue(id, out GamepadState? state)) {
            return;
        }

        // The non-short-circuit | is needed so that all four axes are stored on every poll. With
        // || a change on the left X axis would skip updating the other three, and their stored
        // values would fall behind.
        if (state.SetAxis(GamepadAxis.LeftX, leftX)
            | state.SetAxis(GamepadAxis.LeftY, leftY)
            | state.SetAxis(GamepadAxis.RightX, rightX)
            | state.SetAxis(GamepadAxis.RightY, rightY)) {
            AxesChanged?.Invoke(this, new GamepadAxesEventArgs(device, state));
        }
    }

    private void ReportKey(KeyInput key) {
        if (key.IsDown) {
            _heldKeys.Add(key.Code);
        } else if (!_heldKeys.Remove(key.Code)) {
            return;
        }
        KeyChanged?.Invoke(this, key);
    }

    private static string DefaultName(InputDeviceKind kind) =>
        kind == InputDeviceKind.Gamepad ? "Controller" : "Keyboard";

    /// <summary>Whether the system reports a physical keyboard connected.</summary>
    public static bool HasPhysicalKeyboard() =>
        new KeyboardCapabilities().KeyboardPresent != 0;

    private void StartPlatform() {
        Gamepad.GamepadAdded += OnGamepadAdded;
        Gamepad.GamepadRemoved += OnGamepadRemoved;
        foreach (Gamepad pad in Gamepad.Gamepads) {
            AddPad(pad);
        }

        StartRawControllers();
        CompositionTarget.Rendering += OnRendering;
        
        // Checked once, at the start of a capture.
        var hasKeyboard = HasPhysicalKeyboard();
        if (hasKeyboard) {
            // Listed from the start, whether or not a key is pressed during this session.
            AddDevice(KeyboardId, InputDeviceKind.Keyboard, "Keyboard");
        }

        // Keys are read only from the first MAUI window. When no window or content exists yet, no
        // keyboard input is captured for this session.
        if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView is Microsoft.UI.Xaml.Window window
            && window.Content is { } content) {
            _root = content;
            _root.PreviewKeyDown += OnPreviewKeyDown;
            _root.PreviewKeyUp += OnPreviewKeyUp;
        }
    }

    private void StopPlatform() {
        Gamepad.GamepadAdded -= OnGamepadAdded;
        Gamepad.GamepadRemoved -= OnGamepadRemoved;
        StopRawControllers();
        CompositionTarget.Rendering -= OnRendering;

        if (_root is not null) {
            _root.PreviewKeyDown -= OnPreviewKeyDown;
            _root.PreviewKeyUp -= OnPreviewKeyUp;
            _root = null;
        }

        // Rumble stops when the session ends.
        foreach (Gamepad pad in _pads.Keys) {
            pad.Vibration = default;
        }
        _pads.Clear();
        _rumbleVersions.Clear();
    }

    private void VibratePlatform(InputDevice device, TimeSpan duration, double strength) {
        // Only gamepad-class controllers are in this table. A raw controller or the keyboard finds
        // no pad, and nothing vibrates.
        Gamepad? pad = _pads.FirstOrDefault(p => p.Value == device.Id).Key;
        if (pad is null) {
            return;
        }

        pad.Vibration = new GamepadVibration { LeftMotor = strength, RightMotor = strength };
        // Each pulse raises the pad's generation, and its timer only clears rumble if no newer
        // pulse has started. For example, a 500 ms pulse followed 100 ms later by a 1 s pulse
        // keeps rumbling until the second timer fires.
        int version = _rumbleVersions[pad] = _rumbleVersions.GetValueOrDefault(pad) + 1;
        Microsoft.Maui.Controls.Application.Current?.Dispatcher.DispatchDelayed(duration, () => {
            if (_rumbleVersions.GetValueOrDefault(pad) == version) {
                pad.Vibration = default;
            }
        });
    }

    private void OnGamepadAdded(object? sender, Gamepad pad) {
        MainThread.BeginInvokeOnMainThread(() => {
            // The add is queued to the main thread, so the capture may have ended by the time it
            // runs. Without this check a pad would be listed after Release had cleared everything.
            if (IsCapturing) {
                AddPad(pad);
            }
        });
    }

    private void OnGamepadRemoved(object? sender, Gamepad pad) {
        MainThread.BeginInvokeOnMainThread(() => {
            // A pad that is not in the table, such as one removed after the capture ended, is
            // ignored.
            if (_pads.Remove(pad, out string? id)) {
                RemoveDevice(id);
            }
        });
    }

    private void AddPad(Gamepad pad) {
        if (_pads.ContainsKey(pad)) {
            return;
        }

        string id = "windows:gamepad" + (++_nextPadNumber);
        _pads[pad] = id;
        var rawController = RawGameController.FromGameController(pad);
        AddDevice(id, InputDeviceKind.Gamepad, rawController?.DisplayName ?? string.Empty);
    }

    private void OnRendering(object? sender, object e) {
        PollRawControllers();
        // Copied for the same reason as the raw controllers: a handler may change the pad table or
        // end the capture during the loop. Raw controllers are polled first, on every frame.
        foreach (KeyValuePair<Gamepad, string> entry in _pads.ToArray()) {
            Gamepad pad = entry.Key;
            string id = entry.Value;
            if (!IsCapturing) {
                return;
            }

            GamepadReading reading = pad.GetCurrentReading();
            GamepadButtons buttons = reading.Buttons;

            ReportButton(id, GamepadButton.A, Pressed(buttons, GamepadButtons.A));
            ReportButton(id, GamepadButton.B, Pressed(buttons, GamepadButtons.B));
            ReportButton(id, GamepadButton.X, Pressed(buttons, GamepadButtons.X));
            ReportButton(id, GamepadButton.Y, Pressed(buttons, GamepadButtons.Y));

            ReportButton(id, GamepadButton.LB, Pressed(buttons, GamepadButtons.LeftShoulder));
            ReportButton(id, GamepadButton.RB, Pressed(buttons, GamepadButtons.RightShoulder));
            ReportButton(id, GamepadButton.LT, (float)reading.LeftTrigger);
            ReportButton(id, GamepadButton.RT, (float)reading.RightTrigger);

            ReportButton(id, GamepadButton.Select, Pressed(buttons, GamepadButtons.View));
            ReportButton(id, GamepadButton.Start, Pressed(buttons, GamepadButtons.Menu));
            ReportButton(id, GamepadButton.LS, Pressed(buttons, GamepadButtons.LeftThumbstick));
            ReportButton(id, GamepadButton.RS, Pressed(buttons, GamepadButtons.RightThumbstick));

            ReportButton(id, GamepadButton.DPadUp, Pressed(buttons, GamepadButtons.DPadUp));
            ReportButton(id, GamepadButton.DPadDown, Pressed(buttons, GamepadButtons.DPadDown));
            ReportButton(id, GamepadButton.DPadLeft, Pressed(buttons, GamepadButtons.DPadLeft));
            ReportButton(id, GamepadButton.DPadRight, Pressed(buttons, GamepadButtons.DPadRight));

            ReportAxes(id,
                GamepadState.ApplyDeadzone((float)reading.LeftThumbstickX, StickDeadzone),
                GamepadState.ApplyDeadzone((float)-reading.LeftThumbstickY, StickDeadzone),
                GamepadState.ApplyDeadzone((float)reading.RightThumbstickX, StickDeadzone),
                GamepadState.ApplyDeadzone((float)-reading.RightThumbstickY, StickDeadzone));
        }
    }

    private static float Pressed(GamepadButtons buttons, GamepadButtons flag) =>
        (buttons & flag) != 0 ? 1f : 0f;

    // ------------------------------------------------------------- keyboard

    /// <summary>
    /// The physical keys, taken in the preview phase before the focused control handles them.
    /// </summary>
    private void OnPreviewKeyDown(object? sender, KeyRoutedEventArgs e) => OnKey(e, true);

    private void OnPreviewKeyUp(object? sender, KeyRoutedEventArgs e) => OnKey(e, false);

    private void OnKey(KeyRoutedEventArgs e, bool down) {
        VirtualKey key = e.Key;
        if (key is >= VirtualKey.GamepadA and <= VirtualKey.GamepadRightThumbstickLeft) {
            // Gamepad input also arrives as key events. The controller path already reports
            // it, so these events are swallowed here.
            e.Handled = true;
            return;
        }

        // Keys with no code in the table are neither reported nor suppressed.
        if (DomCode(e.Key, e.KeyStatus) is not { } code) {
            return;
        }

        // The keyboard is listed on its first key even when no physical keyboard was reported at
        // start.
        AddDevice(KeyboardId, InputDeviceKind.Keyboard, "Keyboard");
        KeyModifiers modifiers = Modifiers();
        // A press is marked as a repeat when the key was already down. A release is never marked
        // as a repeat.
        ReportKey(new KeyInput(code, KeyValue(e.Key, code, modifiers), down, down && e.KeyStatus.WasKeyDown, modifiers));

        // Keys are still reported to games when they are not consumed. Only the handled flag
        // decides whether the page also receives them.
        if (ConsumesKeyboard || ReservesKey(code)) {
            e.Handled = true;
        }
    }

    private const VirtualKey OemSemicolon = (VirtualKey)186;
    private const VirtualKey OemPlus = (VirtualKey)187;
    private const VirtualKey OemComma = (VirtualKey)188;
    private const VirtualKey OemMinus = (VirtualKey)189;
    private const VirtualKey OemPeriod = (VirtualKey)190;
    private const VirtualKey OemSlash = (VirtualKey)191;
    private const VirtualKey OemBackquote = (VirtualKey)192;
    private const VirtualKey OemOpenBracket = (VirtualKey)219;
    private const VirtualKey OemBackslash = (VirtualKey)220;
    private const VirtualKey OemCloseBracket = (VirtualKey)221;
    private const VirtualKey OemQuote = (VirtualKey)222;

    private static string? DomCode(VirtualKey key, CorePhysicalKeyStatus status) => key switch {
        >= VirtualKey.A and <= VirtualKey.Z => "Key" + (char)key,
        >= VirtualKey.Number0 and <= VirtualKey.Number9 => "Digit" + (key - VirtualKey.Number0),
        >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9 => "Numpad" + (key - VirtualKey.NumberPad0),
        >= VirtualKey.F1 and <= VirtualKey.F12 => "F" + (key - VirtualKey.F1 + 1),
        VirtualKey.Space => "Space",
        VirtualKey.Enter => status.IsExtendedKey ? "NumpadEnter" : "Enter",
        VirtualKey.Escape => "Escape",
        VirtualKey.Tab => "Tab",
        VirtualKey.Back => "Backspace",
        VirtualKey.Delete => "Delete",
        VirtualKey.Insert => "Insert",
        VirtualKey.Home => "Home",
        VirtualKey.End => "End",
        VirtualKey.PageUp => "PageUp",
        VirtualKey.PageDown => "PageDown",
        VirtualKey.Up => "ArrowUp",
        VirtualKey.Down => "ArrowDown",
        VirtualKey.Left => "ArrowLeft",
        VirtualKey.Right => "ArrowRight",
        VirtualKey.Shift or VirtualKey.LeftShift or VirtualKey.RightShift => status.ScanCode == 0x36 ? "ShiftRight" : "ShiftLeft",
        VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl => status.IsExtendedKey ? "ControlRight" : "ControlLeft",
        VirtualKey.Menu or VirtualKey.LeftMenu or VirtualKey.RightMenu => status.IsExtendedKey ? "AltRight" : "AltLeft",
        VirtualKey.LeftWindows => "MetaLeft",
        VirtualKey.RightWindows => "MetaRight",
        VirtualKey.NumberKeyLock => "NumLock",
        VirtualKey.Scroll => "ScrollLock",
        VirtualKey.CapitalLock => "CapsLock",
        VirtualKey.Pause => "Pause",
        VirtualKey.Snapshot => "PrintScreen",
        VirtualKey.Application => "ContextMenu",
        VirtualKey.Add => "NumpadAdd",
        VirtualKey.Subtract => "NumpadSubtract",
        VirtualKey.Multiply => "NumpadMultiply",
        VirtualKey.Divide => "NumpadDivide",
        VirtualKey.Decimal => "NumpadDecimal",
        OemSemicolon => "Semicolon",
        OemPlus => "Equal",
        OemComma => "Comma",
        OemMinus => "Minus",
        OemPeriod => "Period",
        OemSlash => "Slash",
        OemBackquote => "Backquote",
        OemOpenBracket => "BracketLeft",
        OemBackslash => "Backslash",
        OemCloseBracket => "BracketRight",
        OemQuote => "Quote",
        _ => null,
    };

    /// <summary>
    /// The value a key produces.
    ///
    /// Letters get their case from shift and caps lock, not from the virtual-key code, which
    /// is always upper case. Digits produce their digit. <see cref="KeyNames"/> names every
    /// other key.
    /// </summary>
    private static string KeyValue(VirtualKey key, string code, KeyModifiers modifiers) {
        if (key is >= VirtualKey.A and <= VirtualKey.Z) {
            // Shift and caps lock cancel each other out. For example, shift with caps lock on
            // gives a lower-case letter.
            bool upper = modifiers.HasFlag(KeyModifiers.Shift)
                ^ InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.CapitalLock).HasFlag(CoreVirtualKeyStates.Locked);
            char letter = (char)key;
            return (upper ? letter : char.ToLowerInvariant(letter)).ToString();
        }
        // With shift held, a top-row digit falls through to the key name lookup instead of
        // producing its digit. Numpad digits ignore shift.
        if (key is >= VirtualKey.Number0 and <= VirtualKey.Number9 && !modifiers.HasFlag(KeyModifiers.Shift)) {
            return (char)('0' + (key - VirtualKey.Number0)) + "";
        }
        if (key is >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9) {
            return (char)('0' + (key - VirtualKey.NumberPad0)) + "";
        }
        return KeyNames.NamedKey(code);
    }

    private static KeyModifiers Modifiers() =>
        (IsDown(VirtualKey.Shift) ? KeyModifiers.Shift : 0)
        | (IsDown(VirtualKey.Control) ? KeyModifiers.Control : 0)
        | (IsDown(VirtualKey.Menu) ? KeyModifiers.Alt : 0)
        | (IsDown(VirtualKey.LeftWindows) || IsDown(VirtualKey.RightWindows) ? KeyModifiers.Meta : 0);

    private static bool IsDown(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    private Session? _session;
    private PlayerSetupHold? _setupHold;

    /// <summary>
    /// The number of open overlay holds. It is a count so that overlays that overlap each
    /// keep their own hold.
    /// </summary>
    private int _overlayHolds;

    // ---------------------------------------------------------------- raw controllers

    /// <summary>
    /// Controllers that only the raw game controller class reports, listed by vendor and
    /// product id together with a name and a layout.
    /// </summary>
    private static readonly Dictionary<(ushort VendorId, ushort ProductId), (string Name, RawLayout Layout)> KnownRawControllers = new() {
        [(0x2563, 0x0555)] = ("ShanWan USB Gamepad", RawLayout.Generic),
    };

    private void StartRawControllers() {
        RawGameController.RawGameControllerAdded += OnRawControllerAdded;
        RawGameController.RawGameControllerRemoved += OnRawControllerRemoved;
        foreach (RawGameController raw in RawGameController.RawGameControllers) {
            AddRawPad(raw);
        }
    }

    private void StopRawControllers() {
        RawGameController.RawGameControllerAdded -= OnRawControllerAdded;
        RawGameController.RawGameControllerRemoved -= OnRawControllerRemoved;
        _rawPads.Clear();
    }

    private void OnRawControllerAdded(object? sender, RawGameController raw) {
        MainThread.BeginInvokeOnMainThread(() => {
            if (IsCapturing) {
                AddRawPad(raw);
            }
        });
    }

    private void OnRawControllerRemoved(object? sender, RawGameController raw) {
        MainThread.BeginInvokeOnMainThread(() => {
            if (_rawPads.Remove(raw, out RawPad? pad)) {
                RemoveDevice(pad.Id);
            }
        });
    }

    /// <summary>
    /// Adds a raw controller unless the gamepad class already reports it.
    /// </summary>
    private void AddRawPad(RawGameController raw) {
        // A controller the gamepad class can open is already read through the gamepad path.
        // Skipping it here keeps it from being listed twice under two ids and two player numbers.
        if (_rawPads.ContainsKey(raw) || Gamepad.FromGameController(raw) is not null) {
            return;
        }

        string name;
        RawLayout layout;
        // A catalogue entry wins over the controller's own name and labels. Controllers without an
        // entry fall back to the Generic layout when their labels give no layout.
        if (KnownRawControllers.TryGetValue((raw.HardwareVendorId, raw.HardwareProductId), out var known)) {
            (name, layout) = known;
        } else {
            name = raw.DisplayName;
            layout = RawLayout.FromLabels(raw) ?? RawLayout.Generic;
        }

        // Gamepads and raw controllers share one counter, so their ids never collide. The ids are
        // never reused within a capture.
        var pad = new RawPad("windows:raw" + (++_nextPadNumber), layout, raw.ButtonCount, raw.SwitchCount, raw.AxisCount);
        _rawPads[raw] = pad;
        AddDevice(pad.Id, InputDeviceKind.Gamepad, name);
    }

    private void PollRawControllers() {
        // The pairs are copied first because a change handler can add or remove controllers, or
        // end the capture, while the loop runs. The check inside the loop stops polling as soon as
        // a handler has disposed the capture, since Release has already cleared the device tables
        // by then.
        foreach ((RawGameController raw, RawPad pad) in _rawPads.ToArray()) {
            if (!IsCapturing) {
                return;
            }

            raw.GetCurrentReading(pad.Buttons, pad.Switches, pad.Axes);
            RawLayout layout = pad.Layout;
            // Only indices present on both sides are read. Buttons beyond the layout are ignored,
            // and layout entries beyond the controller's button count are never reported. A null
            // entry in the layout skips that button.
            for (int index = 0; index < pad.Buttons.Length && index < layout.Buttons.Length; index++) {
                if (layout.Buttons[index] is { } button) {
                    ReportButton(pad.Id, button, pad.Buttons[index] ? 1f : 0f);
                }
            }

            // The first switch is read as the directional pad.
            if (pad.Switches.Length != 0) {
                GameControllerSwitchPosition hat = pad.Switches[0];
                ReportButton(pad.Id, GamepadButton.DPadUp,
                    hat is GameControllerSwitchPosition.Up or GameControllerSwitchPosition.UpRight or GameControllerSwitchPosition.UpLeft ? 1f : 0f);
                ReportButton(pad.Id, GamepadButton.DPadDown,
                    hat is GameControllerSwitchPosition.DownRight or GameControllerSwitchPosition.Down or GameControllerSwitchPosition.DownLeft ? 1f : 0f);
                ReportButton(pad.Id, GamepadButton.DPadLeft,
                    hat is GameControllerSwitchPosition.DownLeft or GameControllerSwitchPosition.Left or GameControllerSwitchPosition.UpLeft ? 1f : 0f);
                ReportButton(pad.Id, GamepadButton.DPadRight,
                    hat is GameControllerSwitchPosition.UpRight or GameControllerSwitchPosition.Right or GameControllerSwitchPosition.DownRight ? 1f : 0f);
            }

            ReportAxes(pad.Id,
                RawAxis(pad.Axes, layout.LeftX),
                RawAxis(pad.Axes, layout.LeftY),
                RawAxis(pad.Axes, layout.RightX),
                RawAxis(pad.Axes, layout.RightY));
        }
    }

    /// <summary>Converts a raw axis from the range 0 to 1 into the range -1 to 1. An axis the controller lacks reads as 0.</summary>
    private static float RawAxis(double[] axes, int index) {
        if (index < 0 || index >= axes.Length) {
            return 0f;
        }
        // Maps 0..1 onto -1..1 before the deadzone is applied. For example, 0 becomes -1, 0.5
        // becomes 0 and 1 becomes 1. A centred stick therefore lands inside the deadzone.
        return GamepadState.ApplyDeadzone((float)(axes[index] * 2 - 1), StickDeadzone);
    }

    private readonly Dictionary<Gamepad, string> _pads = [];

    private readonly Dictionary<RawGameController, RawPad> _rawPads = [];

    /// <summary>
    /// The rumble generation of each pad. Each pulse increases its pad's generation. The pulse's
    /// stop timer clears rumble only if that generation is still current when it fires, so a
    /// newer pulse makes every earlier timer for that pad do nothing.
    /// </summary>
    private readonly Dictionary<Gamepad, int> _rumbleVersions = [];

    private readonly Dictionary<string, InputDevice> _devices = new();
    private readonly Dictionary<string, GamepadState> _states = new();

    /// <summary>The keys currently down. A release is reported only for a key held here.</summary>
    private readonly HashSet<string> _heldKeys = new(StringComparer.Ordinal);

    /// <summary>The player chosen for each device id during player setup.</summary>
    private readonly Dictionary<string, int> _assigned = new();

    private bool _hasAssignment;
    private int _nextPadNumber;
    private UIElement? _root;

    /// <summary>A raw controller with the buffers its readings are written into.</summary>
    private sealed class RawPad {
        public RawPad(string id, RawLayout layout, int buttons, int switches, int axes) {
            Id = id;
            Layout = layout;
            Buttons = new bool[buttons];
            Switches = new GameControllerSwitchPosition[switches];
            Axes = new double[axes];
        }

        public string Id { get; }
        public RawLayout Layout { get; }
        public bool[] Buttons { get; }
        public GameControllerSwitchPosition[] Switches { get; }
        public double[] Axes { get; }
    }

    /// <summary>
    /// Maps a raw controller's buttons to gamepad buttons by index, and says which of its axes
    /// are the sticks.
    /// </summary>
    private sealed partial record RawLayout(GamepadButton?[] Buttons, int LeftX = 0, int LeftY = 1, int RightX = 2, int RightY = 3) {
        /// <summary>
        /// The index order is the button order a generic controller reports. Axes 0 to 3 default to
        /// left X, left Y, right X and right Y.
        /// </summary>
        public static readonly RawLayout Generic = new([
            GamepadButton.Y, GamepadButton.B, GamepadButton.A, GamepadButton.X,
            GamepadButton.LB, GamepadButton.RB,
            GamepadButton.LT, GamepadButton.RT,
            GamepadButton.Select, GamepadButton.Start,
            GamepadButton.LS, GamepadButton.RS,
            GamepadButton.Home,
        ]);

        /// <summary>The layout the controller's own button labels give, or null when none of them is known.</summary>
        public static RawLayout? FromLabels(RawGameController raw) {
            var buttons = new GamepadButton?[raw.ButtonCount];
            for (int index = 0; index < buttons.Length; index++) {
                buttons[index] = FromLabel(raw.GetButtonLabel(index));
            }
            return buttons.Any(button => button is not null) ? new RawLayout(buttons) : null;
        }

        private static GamepadButton? FromLabel(GameControllerButtonLabel label) => label switch {
            GameControllerButtonLabel.XboxA or GameControllerButtonLabel.LetterA or GameControllerButtonLabel.Cross => GamepadButton.A,
            GameControllerButtonLabel.XboxB or GameControllerButtonLabel.LetterB or GameControllerButtonLabel.Circle => GamepadButton.B,
            GameControllerButtonLabel.XboxX or GameControllerButtonLabel.LetterX or GameControllerButtonLabel.Square => GamepadButton.X,
            GameControllerButtonLabel.XboxY or GameControllerButtonLabel.LetterY or GameControllerButtonLabel.Triangle => GamepadButton.Y,
            GameControllerButtonLabel.XboxLeftBumper or GameControllerButtonLabel.LetterL or GameControllerButtonLabel.LeftBumper => GamepadButton.LB,
            GameControllerButtonLabel.XboxRightBumper or GameControllerButtonLabel.LetterR or GameControllerButtonLabel.RightBumper => GamepadButton.RB,
            GameControllerButtonLabel.XboxLeftTrigger or GameControllerButtonLabel.LetterZ or GameControllerButtonLabel.LeftTrigger => GamepadButton.LT,
            GameControllerButtonLabel.XboxRightTrigger or GameControllerButtonLabel.RightTrigger => GamepadButton.RT,
            GameControllerButtonLabel.XboxView or GameControllerButtonLabel.Select or GameControllerButtonLabel.Back or GameControllerButtonLabel.Minus => GamepadButton.Select,
            GameControllerButtonLabel.XboxMenu or GameControllerButtonLabel.Menu or GameControllerButtonLabel.Start or GameControllerButtonLabel.Plus => GamepadButton.Start,
            GameControllerButtonLabel.XboxLeftStickButton or GameControllerButtonLabel.LeftStickButton => GamepadButton.LS,
            GameControllerButtonLabel.XboxRightStickButton or GameControllerButtonLabel.RightStickButton => GamepadButton.RS,
            GameControllerButtonLabel.XboxUp or GameControllerButtonLabel.Up => GamepadButton.DPadUp,
            GameControllerButtonLabel.XboxDown or GameControllerButtonLabel.Down => GamepadButton.DPadDown,
            GameControllerButtonLabel.XboxLeft or GameControllerButtonLabel.Left => GamepadButton.DPadLeft,
            GameControllerButtonLabel.XboxRight or GameControllerButtonLabel.Right => GamepadButton.DPadRight,
            _ => null,
        };
    }

    private sealed class PlayerSetupHold(GameInputService owner) : IDisposable {
        public void Dispose() => owner.EndPlayerSetup(this);
    }

    private sealed class OverlayHold(GameInputService owner) : IDisposable {
        private bool _disposed;

        public void Dispose() {
            // Guards against disposing twice, which would otherwise lower the count twice and
            // could release another overlay's hold.
            if (_disposed) {
                return;
            }
            _disposed = true;
            owner._overlayHolds--;
        }
    }

    private sealed class Session(GameInputService owner, bool consumeKeyboard, bool reserveEscape) : IDisposable {
        public bool ConsumeKeyboard { get; } = consumeKeyboard;
        public bool ReserveEscape { get; } = reserveEscape;

        public void Dispose() => owner.Release(this);
    }
}
