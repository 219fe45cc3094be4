// Stands in for Windows.Gaming.Input.RawGameController: a virtual raw controller a run connects,
// sets the reading of and disconnects.
namespace Windows.Gaming.Input;

public sealed class RawGameController : IGameController
{
    private static readonly List<RawGameController> Connected = [];
    private readonly Lock _gate = new();
    private readonly GameControllerButtonLabel[] _labels;
    private readonly bool[] _buttons;
    private readonly GameControllerSwitchPosition[] _switches;
    private readonly double[] _axes;

    internal RawGameController(string displayName, ushort vendorId, ushort productId,
        int buttonCount, int switchCount, int axisCount, GameControllerButtonLabel[] labels, Gamepad? gamepad)
    {
        DisplayName = displayName;
        HardwareVendorId = vendorId;
        HardwareProductId = productId;
        _labels = labels;
        _buttons = new bool[buttonCount];
        _switches = new GameControllerSwitchPosition[switchCount];
        // A centred axis reads 0.5.
        _axes = Enumerable.Repeat(0.5, axisCount).ToArray();
        Gamepad = gamepad;
    }

    public static event EventHandler<RawGameController>? RawGameControllerAdded;
    public static event EventHandler<RawGameController>? RawGameControllerRemoved;

    public static IReadOnlyList<RawGameController> RawGameControllers
    {
        get
        {
            lock (Connected)
            {
                return [.. Connected];
            }
        }
    }

    public string DisplayName { get; }
    public ushort HardwareVendorId { get; }
    public ushort HardwareProductId { get; }
    public int ButtonCount => _buttons.Length;
    public int SwitchCount => _switches.Length;
    public int AxisCount => _axes.Length;

    /// <summary>The gamepad that reports the same device, when it is one.</summary>
    internal Gamepad? Gamepad { get; }

    public static RawGameController? FromGameController(IGameController gameController) =>
        gameController as RawGameController ?? (gameController as Gamepad)?.Raw;

    public GameControllerButtonLabel GetButtonLabel(int buttonIndex) =>
        buttonIndex >= 0 && buttonIndex < _labels.Length ? _labels[buttonIndex] : GameControllerButtonLabel.None;

    /// <summary>Copies the current reading into the arrays and returns its timestamp.</summary>
    public ulong GetCurrentReading(bool[] buttonArray, GameControllerSwitchPosition[] switchArray, double[] axisArray)
    {
        lock (_gate)
        {
            Array.Copy(_buttons, buttonArray, Math.Min(_buttons.Length, buttonArray.Length));
            Array.Copy(_switches, switchArray, Math.Min(_switches.Length, switchArray.Length));
            Array.Copy(_axes, axisArray, Math.Min(_axes.Length, axisArray.Length));
        }

        // Microseconds, as Windows readings use, but built from the millisecond tick count, so two
        // timestamps never differ by less than 1000.
        return (ulong)Environment.TickCount64 * 1000;
    }

    /// <summary>Run hook: connects a virtual raw controller and raises RawGameControllerAdded.</summary>
    public static RawGameController Connect(string displayName, ushort vendorId, ushort productId,
        int buttonCount, int switchCount, int axisCount, GameControllerButtonLabel[]? labels = null)
    {
        var raw = new RawGameController(displayName, vendorId, productId, buttonCount, switchCount, axisCount, labels ?? [], null);
        Add(raw);
        return raw;
    }

    /// <summary>
    /// Run hook: the reading GetCurrentReading copies from now on (axes run 0 to 1, 0.5 centred).
    /// The arrays keep the counts given at connect.
    /// </summary>
    public void SetReading(bool[] buttons, GameControllerSwitchPosition[] switches, double[] axes)
    {
        lock (_gate)
        {
            Array.Copy(buttons, _buttons, Math.Min(buttons.Length, _buttons.Length));
            Array.Copy(switches, _switches, Math.Min(switches.Length, _switches.Length));
            Array.Copy(axes, _axes, Math.Min(axes.Length, _axes.Length));
        }
    }

    /// <summary>Run hook: disconnects the controller and raises RawGameControllerRemoved.</summary>
    public void Disconnect()
    {
        if (Gamepad is not null)
        {
            Gamepad.Disconnect();
            return;
        }

        Remove(this);
    }

    internal static void Add(RawGameController raw)
    {
        lock (Connected)
        {
            Connected.Add(raw);
        }

        RawGameControllerAdded?.Invoke(null, raw);
    }

    internal static void Remove(RawGameController raw)
    {
        lock (Connected)
        {
            if (!Connected.Remove(raw))
            {
                return;
            }
        }

        RawGameControllerRemoved?.Invoke(null, raw);
    }
}

public enum GameControllerSwitchPosition
{
    Center = 0,
    Up = 1,
    UpRight = 2,
    Right = 3,
    DownRight = 4,
    Down = 5,
    DownLeft = 6,
    Left = 7,
    UpLeft = 8,
}

public enum GameControllerButtonLabel
{
    None = 0,
    XboxMenu = 3,
    XboxView = 4,
    XboxUp = 5,
    XboxDown = 6,
    XboxLeft = 7,
    XboxRight = 8,
    XboxA = 9,
    XboxB = 10,
    XboxX = 11,
    XboxY = 12,
    XboxLeftBumper = 13,
    XboxLeftTrigger = 14,
    XboxLeftStickButton = 15,
    XboxRightBumper = 16,
    XboxRightTrigger = 17,
    XboxRightStickButton = 18,
    Select = 24,
    Menu = 25,
    Back = 27,
    Start = 28,
    Up = 31,
    Down = 32,
    Left = 33,
    Right = 34,
    LetterA = 35,
    LetterB = 36,
    LetterL = 38,
    LetterR = 39,
    LetterX = 40,
    LetterY = 41,
    LetterZ = 42,
    Cross = 43,
    Circle = 44,
    Square = 45,
    Triangle = 46,
    LeftBumper = 47,
    LeftTrigger = 48,
    LeftStickButton = 49,
    RightBumper = 53,
    RightTrigger = 54,
    RightStickButton = 55,
    Plus = 63,
    Minus = 64,
}
