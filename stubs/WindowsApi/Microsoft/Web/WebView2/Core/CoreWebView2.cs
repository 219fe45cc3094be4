// Stands in for Microsoft.Web.WebView2.Core.CoreWebView2: a browser that renders nothing. It records
// what the app gives it (scripts, host mappings, filters, navigations, posted messages, DevTools
// calls), and a run delivers web messages, navigations and requests as if the page made them.
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.Foundation;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2
{
    private static readonly List<CoreWebView2> Open = [];
    private readonly Lock _gate = new();
    private readonly List<string> _scripts = [];
    private readonly List<CoreWebView2HostMapping> _hostMappings = [];
    private readonly List<CoreWebView2ResourceFilter> _resourceFilters = [];
    private readonly List<CoreWebView2Navigation> _navigations = [];
    private readonly List<string> _postedMessages = [];
    private readonly List<CoreWebView2DevToolsCall> _devToolsCalls = [];

    internal CoreWebView2()
    {
        lock (Open)
        {
            Open.Add(this);
        }
    }

    public event TypedEventHandler<CoreWebView2, CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event TypedEventHandler<CoreWebView2, CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event TypedEventHandler<CoreWebView2, CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event TypedEventHandler<CoreWebView2, CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    /// <summary>Run hook: the browsers created and not yet closed, oldest first.</summary>
    public static IReadOnlyList<CoreWebView2> Active
    {
        get
        {
            lock (Open)
            {
                return [.. Open];
            }
        }
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; } = new();

    /// <summary>The address of the current document: the last navigation that was not cancelled.</summary>
    public string Source { get; private set; } = "about:blank";

    /// <summary>Run hook: whether the owning WebView2 was closed.</summary>
    public bool IsClosed { get; private set; }

    /// <summary>Run hook: the scripts added to run on every document, in order.</summary>
    public IReadOnlyList<string> Scripts => Snapshot(_scripts);

    /// <summary>Run hook: the virtual host name mappings set.</summary>
    public IReadOnlyList<CoreWebView2HostMapping> HostMappings => Snapshot(_hostMappings);

    /// <summary>Run hook: the web resource request filters added.</summary>
    public IReadOnlyList<CoreWebView2ResourceFilter> ResourceFilters => Snapshot(_resourceFilters);

    /// <summary>Run hook: every navigation that started (Navigate, Reload or simulated), and whether it was cancelled.</summary>
    public IReadOnlyList<CoreWebView2Navigation> Navigations => Snapshot(_navigations);

    /// <summary>Run hook: the JSON messages the app posted to the page, in order.</summary>
    public IReadOnlyList<string> PostedMessages => Snapshot(_postedMessages);

    /// <summary>Run hook: the DevTools protocol methods called.</summary>
    public IReadOnlyList<CoreWebView2DevToolsCall> DevToolsCalls => Snapshot(_devToolsCalls);

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        lock (_gate)
        {
            _hostMappings.Add(new CoreWebView2HostMapping(hostName, folderPath, accessKind));
        }
    }

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
    {
        lock (_gate)
        {
            _resourceFilters.Add(new CoreWebView2ResourceFilter(uri, resourceContext));
        }
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        lock (_gate)
        {
            _scripts.Add(javaScript);
            return Task.FromResult("script" + _scripts.Count);
        }
    }

    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        lock (_gate)
        {
            _devToolsCalls.Add(new CoreWebView2DevToolsCall(methodName, parametersAsJson));
        }

        return Task.FromResult("{}");
    }

    /// <summary>Records the message; like WebView2, refuses text that is not JSON.</summary>
    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        try
        {
            JsonDocument.Parse(webMessageAsJson).Dispose();
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("The message is not valid JSON.", nameof(webMessageAsJson), ex);
        }

        lock (_gate)
        {
            _postedMessages.Add(webMessageAsJson);
        }
    }

    public void Navigate(string uri) => SimulateNavigation(uri);

    public void Reload() => SimulateNavigation(Source);

    internal void Close()
    {
        IsClosed = true;
        lock (Open)
        {
            Open.Remove(this);
        }
    }

    /// <summary>
    /// Run hook: a navigation starts, as if the page went to <paramref name="uri"/>. Raises
    /// NavigationStarting; when no handler cancels it, the address becomes the current document.
    /// Returns whether the navigation went ahead.
    /// </summary>
    public bool SimulateNavigation(string uri)
    {
        var args = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, args);
        lock (_gate)
        {
            _navigations.Add(new CoreWebView2Navigation(uri, args.Cancel));
        }

        if (!args.Cancel)
        {
            Source = uri;
        }

        return !args.Cancel;
    }

    /// <summary>Run hook: the page posts a string message (postMessage with a string), from <paramref name="source"/> or the current document.</summary>
    public void DeliverWebMessage(string message, string? source = null) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source ?? Source, JsonSerializer.Serialize(message), message));

    /// <summary>Run hook: the page posts a message that is not a string, given as its JSON.</summary>
    public void DeliverWebMessageAsJson(string json, string? source = null) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source ?? Source, json, null));

    /// <summary>
    /// Run hook: the page requests <paramref name="uri"/>. When a filter matches, raises
    /// WebResourceRequested and returns the response the app set (null: the request goes ahead).
    /// </summary>
    public CoreWebView2WebResourceResponse? SimulateResourceRequest(string uri)
    {
        if (!ResourceFilters.Any(f => Matches(f.Uri, uri)))
        {
            return null;
        }

        var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri));
        WebResourceRequested?.Invoke(this, args);
        return args.Response;
    }

    /// <summary>Run hook: the page asks to open a new window; returns whether the app handled (suppressed) it.</summary>
    public bool SimulateNewWindow(string uri)
    {
        var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
        NewWindowRequested?.Invoke(this, args);
        return args.Handled;
    }

    // A filter is a URI pattern where * stands for any text.
    private static bool Matches(string filter, string uri) =>
        Regex.IsMatch(uri, "^" + Regex.Escape(filter).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);

    private IReadOnlyList<T> Snapshot<T>(List<T> list)
    {
        lock (_gate)
        {
            return [.. list];
        }
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public sealed class CoreWebView2Environment
{
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);
}

public enum CoreWebView2HostResourceAccessKind
{
    Deny = 0,
    Allow = 1,
    DenyCors = 2,
}

public enum CoreWebView2WebResourceContext
{
    All = 0,
}

/// <summary>A virtual host name mapped to a folder.</summary>
public sealed record CoreWebView2HostMapping(string HostName, string FolderPath, CoreWebView2HostResourceAccessKind AccessKind);

/// <summary>A web resource request filter.</summary>
public sealed record CoreWebView2ResourceFilter(string Uri, CoreWebView2WebResourceContext Context);

/// <summary>A navigation that started, and whether a handler cancelled it.</summary>
public sealed record CoreWebView2Navigation(string Uri, bool Cancelled);

/// <summary>A DevTools protocol method call.</summary>
public sealed record CoreWebView2DevToolsCall(string MethodName, string ParametersAsJson);
