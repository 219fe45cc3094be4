// Stands in for WinRT.Interop window helpers: a window handle, and owner-window setup that does nothing.
using System.Runtime.CompilerServices;

namespace WinRT.Interop;

public static class WindowNative
{
    /// <summary>A non-zero handle standing for the window.</summary>
    public static nint GetWindowHandle(object target) => RuntimeHelpers.GetHashCode(target) | 1;
}

public static class InitializeWithWindow
{
    public static void Initialize(object target, nint hwnd)
    {
    }
}
