// Stands in for the Microsoft.Web.WebView2.Core event arguments and web resource types the app uses.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2NavigationStartingEventArgs(string uri)
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri)
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request)
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2WebResourceRequest(string uri)
{
    /// <summary>
    /// Only the URI here; a WebView2 request also carries Method, Headers and Content.
    /// </summary>
    public string Uri { get; } = uri;
}

public sealed class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
{
    public Stream? Content { get; } = content;
    public int StatusCode { get; } = statusCode;
    public string ReasonPhrase { get; } = reasonPhrase;
    /// <summary>
    /// The raw header string is kept as given; WebView2 exposes a CoreWebView2HttpResponseHeaders
    /// object instead.
    /// </summary>
    public string Headers { get; } = headers;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson, string? webMessageAsString)
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = webMessageAsJson;

    /// <summary>The message when the page posted a string; otherwise throws ArgumentException, as WebView2 does.</summary>
    public string TryGetWebMessageAsString() =>
        webMessageAsString ?? throw new ArgumentException("The web message is not a string.");
}
