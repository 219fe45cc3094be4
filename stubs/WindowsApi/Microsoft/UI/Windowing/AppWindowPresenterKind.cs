// Stands in for Microsoft.UI.Windowing: the app imports the namespace (its full-screen code is Windows-only).
namespace Microsoft.UI.Windowing;

public enum AppWindowPresenterKind
{
    Default = 0,
    CompactOverlay = 1,
    FullScreen = 2,
    Overlapped = 3,
}
