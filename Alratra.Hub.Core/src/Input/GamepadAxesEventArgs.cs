namespace Alratra.Hub.Core.Input
{
    /// <summary>The device's full state after an axis change.</summary>
    public sealed record GamepadAxesEventArgs(InputDevice Device, GamepadState State);
}
