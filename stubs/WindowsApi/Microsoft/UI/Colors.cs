// Stands in for Microsoft.UI.Colors: the named colours the app uses.
using Windows.UI;

namespace Microsoft.UI;

public static class Colors
{
    public static Color Black => Color.FromArgb(0xFF, 0x00, 0x00, 0x00);
    public static Color Transparent => Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
}
