namespace Alratra.Hub.Core.Input
{
    /// <summary>A button change carrying its device.</summary>
    public sealed record GamepadButtonEventArgs(InputDevice Device, ButtonChange Change);
}
