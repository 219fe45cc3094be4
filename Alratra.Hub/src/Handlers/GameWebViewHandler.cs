/*
 * Windows handler that runs one game in a WebView2. On connect it initialises the browser core
 * without blocking, maps a virtual HTTPS host to the game's install folder and confines navigation
 * and web requests to that host. It then injects a script, wires a GameInputBridge to browser
 * messages, may clear the game's stored data, and navigates to the entry URL. SetPaused and Reload
 * commands go to the bridge and the browser. Disconnect disposes the bridge, closes the browser
 * and sets a flag that the loading sequence checks after its later awaits.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Alratra.Hub.Controls;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Services;
using Alratra.Hub.Services.Input;

namespace Alratra.Hub.Handlers;

/// <summary>Hosts one game's own web build inside a sealed <see cref="WebView2"/>, mapped to that game's folder.</summary>
public class GameWebViewHandler : ViewHandler<GameWebView, WebView2>
{
    public static readonly IPropertyMapper<GameWebView, GameWebViewHandler> Mapper =
        new PropertyMapper<GameWebView, GameWebViewHandler>(ViewHandler.ViewMapper);

    public static readonly CommandMapper<GameWebView, GameWebViewHandler> CommandMapper =
        new(ViewHandler.ViewCommandMapper)
        {
            [nameof(GameWebView.SetPaused)] = MapSetPaused,
            [nameof(GameWebView.Reload)] = MapReload
        };

    GameInputBridge? _bridge;
    bool _disconnected;

    public GameWebViewHandler() : base(Mapper, CommandMapper) { }

    static void MapSetPaused(GameWebViewHandler handler, GameWebView view, object? args)
    {
        // Arguments that are not bool are ignored, and the call does nothing before the bridge
        // exists.
        if (args is bool paused) handler._bridge?.SetPaused(paused);
    }

    static void MapReload(GameWebViewHandler handler, GameWebView view, object? args)
        => handler.PlatformView?.Reload();

    protected override WebView2 CreatePlatformView()
        => new()
        {
            // Black fills the brief moment between boot and the game's own first frame.
            DefaultBackgroundColor = Microsoft.UI.Colors.Black
        };

    protected override void ConnectHandler(WebView2 platformView)
    {
        base.ConnectHandler(platformView);
        // Discarded task: ConnectHandler returns at once, and failures are logged inside
        // LoadGameAsync.
        _ = LoadGameAsync(platformView);
    }

    protected override void DisconnectHandler(WebView2 platformView)
    {
        _disconnected = true;
        _bridge?.Dispose();
        _bridge = null;
        // Close() releases the browser at once instead of leaving the teardown to the finaliser.
        platformView.Close();
        base.DisconnectHandler(platformView);
    }

    async Task LoadGameAsync(WebView2 webView)
    {
        var game = VirtualView.Game;
        var host = GameOrigin.HostFor(game.Id);

        // Accepts only absolute https URLs whose host matches, ignoring case, so http on the same
        // host or https on any other host fails.
        bool InOrigin(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase);

        try
        {
            await webView.EnsureCoreWebView2Async();
            var core = webView.CoreWebView2!;
            // Dev tools and context menus are available only for development builds.
            core.Settings.AreDevToolsEnabled = game.IsDevelopment;
            core.Settings.AreDefaultContextMenusEnabled = game.IsDevelopment;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;

            // The game is served from its own folder; other origins may not read its files.
            core.SetVirtualHostNameToFolderMapping(host, game.InstallPath,
                CoreWebView2HostResourceAccessKind.DenyCors);

            // Nothing leaves the game's own origin, and nothing ever opens another window.
            core.NavigationStarting += (_, e) => e.Cancel = !InOrigin(e.Uri);
            core.NewWindowRequested += (_, e) => e.Handled = true;

            // Web requests to anywhere outside the game's own origin are refused.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // Only http and https requests that fail InOrigin get a 403 answer; http to the game's
            // own host is refused as well, and URIs with other schemes pass unchanged.
            core.WebResourceRequested += (_, e) =>
            {
                if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var networkUri) &&
                    networkUri.Scheme is "http" or "https" &&
                    !InOrigin(e.Request.Uri))
                    e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
            };

            if (game.IsDevelopment)
            {
                try
                {
                    // Failure to turn off caching is only logged, and loading carries on.
                    await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                    await core.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}");
                }
                catch (Exception ex)
                {
                    var logger = MauiContext?.Services.GetService<ILogger<GameWebViewHandler>>();
                    logger?.LogWarning(ex, "Could not turn off the cache for {Id}", game.Id);
                }
                if (_disconnected) return;
            }

            // Registered before navigation so the script runs in the first document the game
            // loads.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(GraphicsQuality.HostScript() + AlratraSdk.Source);
            if (_disconnected) return;

            // Throws if the service is missing; the outer catch logs it.
            var input = MauiContext!.Services.GetRequiredService<GameInputService>();
            _bridge = new GameInputBridge(input, "windows",
                core.PostWebMessageAsJson,
                exit: VirtualView.RequestExit,
                requestPlayers: VirtualView.RequestPlayersAsync,
                menu: VirtualView.RequestMenu,
                requestText: VirtualView.RequestTextAsync,
                profile: VirtualView.CurrentProfile);
            // Resets the bridge for each navigation not already cancelled when this handler runs.
            core.NavigationStarting += (_, e) => { if (!e.Cancel) _bridge?.Reset(); };
            core.WebMessageReceived += (_, e) =>
            {
                // Messages from another origin, and messages that are not strings, are dropped.
                if (InOrigin(e.Source) && TryMessage(e) is { } message)
                    _bridge?.HandleMessage(message);
            };

            // A pending storage reset for this game clears its web storage before the first load.
            if (MauiContext.Services.GetService<GameStorageResets>() is { } resets
                && resets.TakePending(game.Id))
            {
                try
                {
                    // A failed clear is logged and the game still loads with its existing storage.
                    await core.CallDevToolsProtocolMethodAsync("Storage.clearDataForOrigin",
                        $"{{\"origin\":\"https://{host}\",\"storageTypes\":\"all\"}}");
                }
                catch (Exception ex)
                {
                    MauiContext.Services.GetService<ILogger<GameWebViewHandler>>()?
                        .LogWarning(ex, "Could not clear the web storage of {Id}", game.Id);
                }
                if (_disconnected) return;
            }

            // Navigation comes last so the host mapping, request filter, script and bridge are all
            // in place for the first request.
            core.Navigate(GameOrigin.EntryUrl(game));
            webView.Focus(FocusState.Programmatic);
        }
        catch (Exception ex)
        {
            // Because the task is discarded, any failure in the sequence is logged here instead of
            // thrown.
            MauiContext?.Services.GetService<ILogger<GameWebViewHandler>>()?
                .LogError(ex, "Failed to start game {Id} in WebView2", game.Id);
        }
    }

    // A message that is not a string is never read.
    internal static string? TryMessage(CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Any exception other than ArgumentException reaches the caller.
        try { return e.TryGetWebMessageAsString(); }
        catch (ArgumentException) { return null; }
    }
}
