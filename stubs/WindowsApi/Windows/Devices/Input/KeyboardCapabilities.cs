// Stands in for Windows.Devices.Input.KeyboardCapabilities: whether a keyboard is connected.
namespace Windows.Devices.Input;

public class KeyboardCapabilities
{
    /// <summary>Run hook: whether the machine reports a keyboard (true unless a run says otherwise).</summary>
    public static bool Present { get; set; } = true;

    public int KeyboardPresent => Present ? 1 : 0;
}
