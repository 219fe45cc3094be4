namespace Alratra.Hub.Core.Input;

/// <summary>
/// What a button did in the update that produced it. Most updates move the sticks and leave the buttons alone, and
/// a game only wants to be told about the buttons when one of them actually changed.
/// </summary>
public readonly record struct ButtonChange(GamepadButton Button, float Value, bool IsPressed, bool PressedChanged);
