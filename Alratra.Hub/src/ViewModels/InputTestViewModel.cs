using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Alratra.Hub.Core.Input;
using Alratra.Hub.Services.Input;
using Alratra.Hub.Views.Drawables;

namespace Alratra.Hub.ViewModels;

/// <summary>
/// Backing model for the input-test surface. Every reading comes from <see cref="GameInputService"/>.
/// </summary>
/// <remarks>
/// <see cref="GamepadChanged"/> is what the view listens to so the drawable is redrawn on input.
/// </remarks>
public partial class InputTestViewModel : ObservableObject
{
    private const int MaxLogEntries = 14;

    private readonly GameInputService input;
    private IDisposable? _capture;
    private InputDevice? _gamepad;

    public InputTestViewModel(GameInputService input)
    {
        this.input = input;
        Devices = new ObservableCollection<DeviceRow>();
        Log = new ObservableCollection<InputLogEntry>();
        Gamepad = new GamepadDrawable();
        _gamepadTitle = "No controller connected";
        _gamepadSubtitle = "Connect one over USB or Bluetooth, then press any button.";
        _stickReadout = string.Empty;
        _lastKeyCode = "—";
        _lastKeyDetail = "Press any key";
        _heldKeys = "None";
        _hasNoDevices = true;
        _isLogEmpty = true;
    }

    public ObservableCollection<DeviceRow> Devices { get; }
    public ObservableCollection<InputLogEntry> Log { get; }

    /// <summary>The drawable behind the gamepad image, exposed so the view can hand it to a <c>GraphicsView</c>.</summary>
    public GamepadDrawable Gamepad { get; }

    public GameInputService Input => input;

    // ---- bindable state ----

    [ObservableProperty] private string _gamepadTitle;
    [ObservableProperty] private string _gamepadSubtitle;
    [ObservableProperty] private string _stickReadout;
    [ObservableProperty] private string _lastKeyCode;
    [ObservableProperty] private string _lastKeyDetail;
    [ObservableProperty] private string _heldKeys;
    [ObservableProperty] private bool _hasNoDevices;
    [ObservableProperty] private bool _isLogEmpty;

    /// <summary>Raised when anything the <see cref="Gamepad"/> shows changed. The view redraws in response.</summary>
    public event global::System.EventHandler? GamepadChanged;

    /// <summary>Begins listening. Does nothing when already started.</summary>
    public void Start()
    {
        // A non-null capture is the marker of a started session, so handlers are never subscribed
        // twice; Stop nulls it to allow a later Start.
        if (_capture is not null)
            return;

        input.DeviceChanged += OnDeviceChanged;
        input.ButtonChanged += OnButtonChanged;
        input.AxesChanged += OnAxesChanged;
        input.KeyChanged += OnKeyChanged;

        // Non-exclusive on purpose: this surface only observes.
        _capture = input.Capture(true, false);

        RefreshDevices();
        ShowGamepad(input.Devices.FirstOrDefault(d => d.Kind == InputDeviceKind.Gamepad));
    }

    /// <summary>Stops listening and releases the capture. Safe to call more than once.</summary>
    public void Stop()
    {
        // Unsubscribing a handler that was never added is a no-op, so Stop can run before Start or
        // twice without error.
        input.DeviceChanged -= OnDeviceChanged;
        input.ButtonChanged -= OnButtonChanged;
        input.AxesChanged -= OnAxesChanged;
        input.KeyChanged -= OnKeyChanged;

        _capture?.Dispose();
        _capture = null;
        // Dropping the selection here means the next Start picks the first attached gamepad again
        // rather than a stale device.
        _gamepad = null;

        Devices.Clear();
        Log.Clear();
        IsLogEmpty = true;
    }

    // ---- service events ----

    private void OnDeviceChanged(object? sender, DeviceChangedEventArgs e)
    {
        RefreshDevices();
        AddLog(Badge(e.Device), e.Connected ? $"{e.Device.Name} connected" : $"{e.Device.Name} disconnected", e.Connected);

        if (e.Device.Kind != InputDeviceKind.Gamepad)
            return;

        // A newly connected gamepad is only shown when none is selected; a second controller does
        // not steal the view until it sends input.
        if (e.Connected && _gamepad is null)
            ShowGamepad(e.Device);
        else if (!e.Connected && _gamepad?.Id == e.Device.Id)
            ShowGamepad(input.Devices.FirstOrDefault(d => d.Kind == InputDeviceKind.Gamepad));
    }

    private void OnButtonChanged(object? sender, GamepadButtonEventArgs e)
    {
        // Any button or axis input from another gamepad switches the view to it, so the image
        // follows whichever controller the tester touches.
        if (_gamepad?.Id != e.Device.Id)
            ShowGamepad(e.Device);

        // Analogue-only button changes (a trigger moving without crossing its press state) update
        // the drawing but are not logged.
        if (e.Change.PressedChanged)
        {
            var pressed = e.Change.IsPressed;
            AddLog(Badge(e.Device), $"{e.Change.Button} {(pressed ? "pressed" : "released")}", pressed);
        }

        UpdateReadout();
        GamepadChanged?.Invoke(this, global::System.EventArgs.Empty);
    }

    private void OnAxesChanged(object? sender, GamepadAxesEventArgs e)
    {
        if (_gamepad?.Id != e.Device.Id)
            ShowGamepad(e.Device);

        UpdateReadout();
        GamepadChanged?.Invoke(this, global::System.EventArgs.Empty);
    }

    private void OnKeyChanged(object? sender, KeyInput e)
    {
        if (e.IsDown)
        {
            LastKeyCode = e.Code;
            // A space key would show as empty quotes, so it is spelled out.
            var character = e.Key == " " ? "Space" : e.Key;
            LastKeyDetail = e.IsRepeat ? $"key \"{character}\"  ·  repeating" : $"key \"{character}\"";
        }

        // Rebuilt from the service on every key event, down or up, so a release also clears the
        // key from the held list.
        HeldKeys = input.HeldKeys.Count == 0 ? "None" : string.Join("  +  ", input.HeldKeys);

        // Auto-repeat is a stream of down events; counting every tick would bury the log's actual purpose,
        // which is to show a tester whether what they did registered at all.
        if (!e.IsRepeat)
            AddLog("KB", $"{e.Code} {(e.IsDown ? "down" : "up")}", e.IsDown);
    }

    // ---- state ----

    private void ShowGamepad(InputDevice? device)
    {
        _gamepad = device;
        // Selection, drawable state and title change together so the image, heading and readout
        // always describe the same device.
        Gamepad.State = device is null ? null : input.StateOf(device);

        if (device is null)
        {
            GamepadTitle = "No controller connected";
            GamepadSubtitle = "Connect one over USB or Bluetooth, then press any button.";
        }
        else
        {
            GamepadTitle = $"Player {device.Player}";
            GamepadSubtitle = device.Name;
        }

        UpdateReadout();
        GamepadChanged?.Invoke(this, global::System.EventArgs.Empty);
    }

    private void UpdateReadout()
    {
        var state = Gamepad.State;
        if (state is null)
        {
            StickReadout = string.Empty;
            return;
        }

        // The analogue state, in numbers. Cleared with the selection, since it belongs to the same
        // device as the image above.
        StickReadout =
            $"L  {state.Axis(GamepadAxis.LeftX),5:0.00} {state.Axis(GamepadAxis.LeftY),5:0.00}     " +
            $"R  {state.Axis(GamepadAxis.RightX),5:0.00} {state.Axis(GamepadAxis.RightY),5:0.00}     " +
            $"LT {state.Value(GamepadButton.LT):0.00}   RT {state.Value(GamepadButton.RT):0.00}";
    }

    private void RefreshDevices()
    {
        Devices.Clear();
        foreach (var device in input.Devices)
            Devices.Add(new DeviceRow(Badge(device), device.Name));

        HasNoDevices = Devices.Count == 0;
    }

    private void AddLog(string source, string text, bool isPress)
    {
        // Newest entries go first; once past 14, the oldest are trimmed from the end, so the list
        // never exceeds MaxLogEntries.
        Log.Insert(0, new InputLogEntry(source, text, isPress));
        while (Log.Count > MaxLogEntries)
            Log.RemoveAt(Log.Count - 1);

        // Only Stop sets this back to true, since trimming never empties the log.
        IsLogEmpty = false;
    }

    /// <summary>
    /// Devices that are not gamepads, whatever their kind, get the keyboard badge.
    /// </summary>
    private static string Badge(InputDevice device) =>
        device.Kind == InputDeviceKind.Gamepad ? $"P{device.Player}" : "KB";
}
