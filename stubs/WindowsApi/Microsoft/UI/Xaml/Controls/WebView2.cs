// Stands in for Microsoft.UI.Xaml.Controls.WebView2: the control that owns a stand-in CoreWebView2.
using Microsoft.Web.WebView2.Core;
using Windows.UI;

namespace Microsoft.UI.Xaml.Controls;

public class WebView2 : UIElement
{
    public Color DefaultBackgroundColor { get; set; }
    public CoreWebView2? CoreWebView2 { get; private set; }

    /// <summary>Run hook: whether Close was called.</summary>
    public bool IsClosed { get; private set; }

    public Task EnsureCoreWebView2Async()
    {
        CoreWebView2 ??= new CoreWebView2();
        return Task.CompletedTask;
    }

    public void Reload() => CoreWebView2?.Reload();

    public void Close()
    {
        IsClosed = true;
        CoreWebView2?.Close();
    }
}
