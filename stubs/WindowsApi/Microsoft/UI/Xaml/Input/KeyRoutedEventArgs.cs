// Stands in for Microsoft.UI.Xaml.Input key events: KeyRoutedEventArgs and KeyEventHandler.
using Windows.System;
using Windows.UI.Core;

namespace Microsoft.UI.Xaml.Input;

public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

public sealed class KeyRoutedEventArgs(VirtualKey key, CorePhysicalKeyStatus keyStatus)
{
    public VirtualKey Key { get; } = key;
    public CorePhysicalKeyStatus KeyStatus { get; } = keyStatus;
    public bool Handled { get; set; }
}
