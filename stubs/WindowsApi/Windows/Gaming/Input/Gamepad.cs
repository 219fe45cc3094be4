// Stands in for Windows.Gaming.Input.Gamepad: a virtual gamepad a run connects, sets the reading
// of and disconnects; the vibration the app sets is kept for the run to read.
namespace Windows.Gaming.Input;

/// <summary>A game controller of any class.</summary>
public interface IGameController
{
}

public sealed class Gamepad : IGameController
{
    private static readonly List<Gamepad> Connected = [];
    private readonly Lock _gate = new();
    private GamepadReading _reading;

    private Gamepad()
    {
    }

    public static event EventHandler<Gamepad>? GamepadAdded;
    public static event EventHandler<Gamepad>? GamepadRemoved;

    public static IReadOnlyList<Gamepad> Gamepads
    {
        get
        {
            lock (Connected)
            {
                return [.. Connected];
            }
        }
    }

    /// <summary>The rumble last set by the app; default when none.</summary>
    public GamepadVibration Vibration { get; set; }

    /// <summary>The raw controller that reports the same device.</summary>
    internal RawGameController Raw { get; private set; } = null!;

    public static Gamepad? FromGameController(IGameController gameController) =>
        gameController as Gamepad ?? (gameController as RawGameController)?.Gamepad;

    public GamepadReading GetCurrentReading()
    {
        lock (_gate)
        {
            return _reading;
        }
    }

    /// <summary>
    /// Run hook: connects a virtual gamepad. As on Windows, it is listed both as a gamepad and as
    /// a raw game controller, and both Added events are raised.
    /// </summary>
    public static Gamepad Connect(string displayName = "Virtual Gamepad")
    {
        var pad = new Gamepad();
        pad.Raw = new RawGameController(displayName, 0x045E, 0x0B12, 0, 0, 0, [], pad);
        lock (Connected)
        {
            Connected.Add(pad);
        }

        RawGameController.Add(pad.Raw);
        GamepadAdded?.Invoke(null, pad);
        return pad;
    }

    /// <summary>Run hook: the reading GetCurrentReading returns from now on.</summary>
    public void SetReading(GamepadReading reading)
    {
        lock (_gate)
        {
            _reading = reading;
        }
    }

    /// <summary>Run hook: disconnects the gamepad, raising both Removed events.</summary>
    public void Disconnect()
    {
        lock (Connected)
        {
            if (!Connected.Remove(this))
            {
                return;
            }
        }

        RawGameController.Remove(Raw);
        GamepadRemoved?.Invoke(null, this);
    }
}

public struct GamepadReading
{
    public GamepadButtons Buttons;
    public double LeftTrigger;
    public double RightTrigger;
    public double LeftThumbstickX;
    public double LeftThumbstickY;
    public double RightThumbstickX;
    public double RightThumbstickY;
}

[Flags]
public enum GamepadButtons : uint
{
    None = 0,
    Menu = 1,
    View = 2,
    A = 4,
    B = 8,
    X = 16,
    Y = 32,
    DPadUp = 64,
    DPadDown = 128,
    DPadLeft = 256,
    DPadRight = 512,
    LeftShoulder = 1024,
    RightShoulder = 2048,
    LeftThumbstick = 4096,
    RightThumbstick = 8192,
}

public struct GamepadVibration
{
    public double LeftMotor;
    public double RightMotor;
}
