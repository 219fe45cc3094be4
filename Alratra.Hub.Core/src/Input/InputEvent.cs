namespace Alratra.Hub.Core.Input;

/// <summary>
/// One gamepad button. The D-pad is a set of buttons rather than an axis.
/// </summary>
public enum GamepadButton
{
    A, B, X, Y,
    LB, RB, LT, RT,
    Select, Start, LS, RS,
    DPadUp, DPadDown, DPadLeft, DPadRight,
    Home,
}

/// <summary>One gamepad stick axis; the triggers are buttons.</summary>
public enum GamepadAxis
{
    LeftX, LeftY,
    RightX, RightY,
}

/// <summary>What kind of device an input came from.</summary>
public enum InputDeviceKind
{
    Gamepad,
    Keyboard,
}

/// <summary>
/// Powers of two, so modifiers combine. Shift | Control is 3.
/// </summary>
[Flags]
public enum KeyModifiers
{
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    Meta = 8,
}
