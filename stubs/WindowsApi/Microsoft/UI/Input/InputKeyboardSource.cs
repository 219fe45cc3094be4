// Stands in for Microsoft.UI.Input.InputKeyboardSource: the key states kept from the key events
// the host raises through Microsoft.UI.Xaml.Window.
using Windows.System;
using Windows.UI.Core;

namespace Microsoft.UI.Input;

public static class InputKeyboardSource
{
    private static readonly Dictionary<VirtualKey, CoreVirtualKeyStates> States = [];

    public static CoreVirtualKeyStates GetKeyStateForCurrentThread(VirtualKey virtualKey)
    {
        lock (States)
        {
            return States.GetValueOrDefault(virtualKey);
        }
    }

    /// <summary>Run hook: forgets every held key and lock.</summary>
    public static void ClearKeyStates()
    {
        lock (States)
        {
            States.Clear();
        }
    }

    /// <summary>Marks a key down and returns whether it already was. A lock key toggles on each press.</summary>
    internal static bool Press(VirtualKey key)
    {
        lock (States)
        {
            bool wasDown = States.GetValueOrDefault(key).HasFlag(CoreVirtualKeyStates.Down);
            CoreVirtualKeyStates state = States.GetValueOrDefault(key) | CoreVirtualKeyStates.Down;
            if (!wasDown && key is VirtualKey.CapitalLock or VirtualKey.NumberKeyLock or VirtualKey.Scroll)
            {
                state ^= CoreVirtualKeyStates.Locked;
            }

            States[key] = state;
            // A left or right modifier also holds the modifier that stands for both sides.
            if (Both(key) is { } both)
            {
                States[both] = States.GetValueOrDefault(both) | CoreVirtualKeyStates.Down;
            }

            return wasDown;
        }
    }

    internal static void Release(VirtualKey key)
    {
        lock (States)
        {
            States[key] = States.GetValueOrDefault(key) & ~CoreVirtualKeyStates.Down;
            if (Both(key) is { } both)
            {
                States[both] = States.GetValueOrDefault(both) & ~CoreVirtualKeyStates.Down;
            }
        }
    }

    private static VirtualKey? Both(VirtualKey key) => key switch
    {
        VirtualKey.LeftShift or VirtualKey.RightShift => VirtualKey.Shift,
        VirtualKey.LeftControl or VirtualKey.RightControl => VirtualKey.Control,
        VirtualKey.LeftMenu or VirtualKey.RightMenu => VirtualKey.Menu,
        _ => null,
    };
}
