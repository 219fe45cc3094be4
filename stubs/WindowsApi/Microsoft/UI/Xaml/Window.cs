// Stands in for Microsoft.UI.Xaml.Window and UIElement: the native window behind the MAUI window,
// whose root content raises the preview key events; the host raises keys on it as if typed.
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI.Core;

namespace Microsoft.UI.Xaml;

public class Window
{
    /// <summary>The root element; the stand-in window comes with one, as a shown MAUI window has.</summary>
    public UIElement? Content { get; set; } = new UIElement();

    /// <summary>
    /// Run hook: a key pressed on the window. The key state is updated first, so modifier reads
    /// during the event see it, then the root's PreviewKeyDown is raised. Returns whether a
    /// handler marked the key handled.
    /// </summary>
    public bool RaiseKeyDown(VirtualKey key, CorePhysicalKeyStatus? status = null)
    {
        CorePhysicalKeyStatus keyStatus = status ?? StatusOf(key);
        keyStatus.WasKeyDown = InputKeyboardSource.Press(key);
        var args = new KeyRoutedEventArgs(key, keyStatus);
        Content?.RaisePreviewKeyDown(args);
        return args.Handled;
    }

    /// <summary>Run hook: a key released on the window; raises the root's PreviewKeyUp.</summary>
    public bool RaiseKeyUp(VirtualKey key, CorePhysicalKeyStatus? status = null)
    {
        CorePhysicalKeyStatus keyStatus = status ?? StatusOf(key);
        keyStatus.WasKeyDown = true;
        InputKeyboardSource.Release(key);
        var args = new KeyRoutedEventArgs(key, keyStatus);
        Content?.RaisePreviewKeyUp(args);
        return args.Handled;
    }

    // The physical status a typed key would carry: right-hand modifiers are extended keys, and the
    // shift keys have their own scan codes.
    private static CorePhysicalKeyStatus StatusOf(VirtualKey key) => key switch
    {
        VirtualKey.LeftShift => new CorePhysicalKeyStatus { ScanCode = 0x2A },
        VirtualKey.RightShift => new CorePhysicalKeyStatus { ScanCode = 0x36 },
        VirtualKey.RightControl or VirtualKey.RightMenu => new CorePhysicalKeyStatus { IsExtendedKey = true },
        _ => default,
    };
}

public class UIElement
{
    public event KeyEventHandler? PreviewKeyDown;
    public event KeyEventHandler? PreviewKeyUp;

    public bool IsTabStop { get; set; } = true;

    /// <summary>Run hook: the focus state last given to Focus.</summary>
    public FocusState FocusState { get; private set; }

    public bool Focus(FocusState value)
    {
        FocusState = value;
        return true;
    }

    internal void RaisePreviewKeyDown(KeyRoutedEventArgs e) => PreviewKeyDown?.Invoke(this, e);

    internal void RaisePreviewKeyUp(KeyRoutedEventArgs e) => PreviewKeyUp?.Invoke(this, e);
}

public enum FocusState
{
    Unfocused = 0,
    Programmatic = 3,
}
