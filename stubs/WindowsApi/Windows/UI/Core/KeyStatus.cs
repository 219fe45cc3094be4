// Stands in for Windows.UI.Core key state types: CoreVirtualKeyStates and CorePhysicalKeyStatus.
namespace Windows.UI.Core;

[Flags]
public enum CoreVirtualKeyStates : uint
{
    None = 0,
    Down = 1,
    Locked = 2,
}

/// <summary>The physical side of a key event, as KeyRoutedEventArgs.KeyStatus carries it.</summary>
public struct CorePhysicalKeyStatus
{
    public uint ScanCode;
    public bool IsExtendedKey;
    public bool WasKeyDown;
}
