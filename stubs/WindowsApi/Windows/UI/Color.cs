// Stands in for Windows.UI.Color, the colour type of WebView2.DefaultBackgroundColor.
namespace Windows.UI;

public record struct Color(byte A, byte R, byte G, byte B)
{
    public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
}
