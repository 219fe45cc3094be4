// Stands in for Microsoft.UI.Xaml.Media.CompositionTarget: the per-frame Rendering event, raised by the host.
namespace Microsoft.UI.Xaml.Media;

public static class CompositionTarget
{
    public static event EventHandler<object>? Rendering;

    /// <summary>Run hook: one rendered frame.</summary>
    public static void RaiseRendering() => Rendering?.Invoke(null, EventArgs.Empty);
}
