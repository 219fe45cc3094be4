using System;
using System.Collections.Generic;

namespace Alratra.Hub.Core.Input;

/// <summary>
/// The state of one gamepad, held normalised.
///
/// Values are clamped into their documented range and rounded to two places. That rounding is part of the
/// contract rather than a tidy-up: a report arrives as a float and the same thumbstick dithers in its last bit from
/// one poll to the next. Published as it came, a game polling for change sees movement every frame while nothing is
/// being touched.
/// </summary>
public sealed class GamepadState
{
    public const int ButtonCount = 17;
    public const int AxisCount = 4;

    /// <summary>
    /// The value treated as a press by <see cref="IsPressed"/>.
    ///
    /// Triggers are analog, so a button reports a value and a lot of manifests only need to know whether it is down.
    /// The level sits above typical switch noise and below the point of a deliberate full pull.
    /// </summary>
    public const float PressThreshold = 0.3f;

    private readonly float[] _buttons = new float[ButtonCount];
    private readonly float[] _axes = new float[AxisCount];

    /// <summary>
    /// The button and axis enums index the arrays directly, so their values must stay below
    /// ButtonCount and AxisCount.
    /// </summary>
    public float Value(GamepadButton button) => _buttons[(int)button];

    /// <summary>
    /// A value exactly at the threshold counts as pressed.
    /// </summary>
    public bool IsPressed(GamepadButton button) => _buttons[(int)button] >= PressThreshold;

    public float Axis(GamepadAxis axis) => _axes[(int)axis];

    public IReadOnlyList<float> Buttons => _buttons;

    public IReadOnlyList<float> Axes => _axes;

    /// <summary>
    /// Sets a button, returning what changed, or null when the normalised value is the same as before.
    ///
    /// A device re-reporting a button at rest is the common case and should cost nothing.
    /// </summary>
    public ButtonChange? SetButton(GamepadButton button, float value)
    {
        var index = (int)button;
        // Comparing after rounding is what absorbs last-bit dither: 0.301 and 0.304 both store as
        // 0.3 and report no change.
        var clamped = Round(Math.Clamp(value, 0f, 1f));
        if (clamped == _buttons[index])
        {
            return null;
        }

        // Read before the store so a crossing of PressThreshold in either direction sets
        // PressedChanged.
        var wasPressed = IsPressed(button);
        _buttons[index] = clamped;
        var isPressed = IsPressed(button);

        return new ButtonChange(button, clamped, isPressed, wasPressed != isPressed);
    }

    /// <summary>
    /// Sets an axis, returning whether the value actually changed.
    /// </summary>
    public bool SetAxis(GamepadAxis axis, float value)
    {
        var index = (int)axis;
        // Axes are symmetric around zero, unlike buttons which clamp to 0..1.
        var clamped = Round(Math.Clamp(value, -1f, 1f));
        if (clamped == _axes[index])
        {
            return false;
        }

        _axes[index] = clamped;
        return true;
    }

    /// <summary>
    /// Zeroes an axis that is at rest and rescales the rest, so the value travels the whole range between the
    /// deadzone and full deflection.
    ///
    /// Rescaling rather than just cutting: a plain cut leaves a visible step at the deadzone edge, and a thumbstick
    /// used for fine aim moves through exactly that band.
    /// </summary>
    public static float ApplyDeadzone(float value, float deadzone)
    {
        var magnitude = Math.Abs(value);
        if (magnitude <= deadzone)
        {
            return 0f;
        }

        // With deadzone 0.2, an input of 0.6 becomes (0.6 - 0.2) / 0.8 = 0.5, and -0.6 becomes
        // -0.5. A deadzone of 1 or more returns before reaching the division, since every
        // magnitude up to 1 is at rest.
        var rescaled = (magnitude - deadzone) / (1f - deadzone);
        // Min caps inputs beyond full deflection at 1 while CopySign restores the direction.
        return MathF.CopySign(MathF.Min(1f, rescaled), value);
    }

    /// <summary>
    /// The plus zero is deliberate: rounding a small negative value leaves -0, and the state prints somewhere.
    /// </summary>
    private static float Round(float value) => MathF.Round(value, 2, MidpointRounding.ToEven) + 0f;
}
