using Microsoft.Maui.Handlers;

namespace Alratra.Hub.Controls;

/// <summary>
/// Plays an MP4 muted over the solid background, as an HTML5 &lt;video&gt;
/// hosted in a transparent web view that takes no input.
/// </summary>
public sealed class VideoView : WebView
{
    public static readonly BindableProperty UrlProperty =
        BindableProperty.Create(nameof(Url), typeof(string), typeof(VideoView), null,
            propertyChanged: (b, _, _) => ((VideoView)b).Load());

    public static readonly BindableProperty IsPlayingProperty =
        BindableProperty.Create(nameof(IsPlaying), typeof(bool), typeof(VideoView), true,
            propertyChanged: (b, _, _) => ((VideoView)b).ApplyPlaying());

    public VideoView()
    {
        BackgroundColor = Colors.Transparent;
        InputTransparent = true;
        // Loads the empty page up front, so the view is transparent before any Url is set.
        Load();
    }

    public string Url
    {
        get => (string)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public bool IsPlaying
    {
        get => (bool)GetValue(IsPlayingProperty);
        set => SetValue(IsPlayingProperty, value);
    }

    private void Load()
    {
        // A Url change rebuilds the whole page; IsPlaying is baked in as autoplay so the new page
        // starts in the right state.
        Source = new HtmlWebViewSource { Html = BuildPage(Url, IsPlaying) };
    }

    private async void ApplyPlaying()
    {
        // Without a Url the page has no alratraPlay or alratraPause, and without a handler there
        // is no script host.
        if (string.IsNullOrEmpty(Url) || Handler is null)
            return;
        try
        {
            // The window checks keep the call harmless when the page script has not run yet.
            await EvaluateJavaScriptAsync(IsPlaying ? "window.alratraPlay && alratraPlay()" : "window.alratraPause && alratraPause()");
        }
        catch (Exception)
        {
            // Best effort: the page may not be attached to a live WebView2 yet.
        }
    }

    private static string BuildPage(string? url, bool playing)
    {
        const string css =
            "html,body{margin:0;height:100%;background:transparent;overflow:hidden}" +
            "video{position:fixed;inset:0;width:100%;height:100%;object-fit:cover;opacity:0;transition:opacity .8s ease}" +
            "video.on{opacity:1}";
        if (string.IsNullOrWhiteSpace(url))
        {
            return $"<!doctype html><html><head><style>{css}</style></head><body></body></html>";
        }

        // Encoded because the Url is placed inside a quoted HTML attribute.
        var src = System.Net.WebUtility.HtmlEncode(url);
        return
            $"<!doctype html><html><head><meta name=\"viewport\" content=\"width=device-width\"><style>{css}</style></head>\n" +
            $"<body><video id=\"v\" src=\"{src}\" muted loop playsinline preload=\"auto\" {(playing ? "autoplay" : "")}></video>\n" +
            "<script>\n" +
            "  const v = document.getElementById('v');\n" +
            "  v.muted = true;\n" +
            "  v.addEventListener('playing', () => v.classList.add('on'));\n" +
            "  window.alratraPlay = () => { const p = v.play(); if (p) p.catch(() => {}); };\n" +
            "  window.alratraPause = () => v.pause();\n" +
            "</script></body></html>";
    }

    /// <summary>
    /// Makes the native WebView2 behind every VideoView transparent and
    /// keeps it out of the tab order.
    /// </summary>
    public static void ConfigureHandler()
    {
        WebViewHandler.Mapper.AppendToMapping("VideoView", (handler, view) =>
        {
            // The mapping applies to every WebView, so plain web views, such as games, keep their
            // normal background and tab stop.
            if (view is not VideoView)
            {
                return;
            }

#if WINDOWS
            handler.PlatformView.DefaultBackgroundColor = Microsoft.UI.Colors.Transparent;
            handler.PlatformView.IsTabStop = false;
#endif
        });
    }
}
