namespace Alratra.Hub.Services;

/// <summary>
/// Rendering quality level applied to every web surface inside WebGL games running on this
/// device. Android WebView and every phone GPU pay the full physical-pixel cost in games'
/// default fragment shaders and postprocessing, which is why a game that renders fine on
/// desktop reads as blurry or stutters at 30 FPS on phones: the WebView draws at the device's
/// true density (often 3.5x) even when the game only asked for a smaller backing store. The
/// setting trades that back for a smoother frame rate on slower hardware, and is read at the
/// moment each game page is opened rather than applied live in open pages.
/// </summary>
public static class GraphicsQuality
{
    private const string LevelKey = "graphics.quality";

    /// <summary>Medium on Android, High everywhere else.</summary>
    public static GraphicsLevel Default =>
        DeviceInfo.Current.Platform == DevicePlatform.Android ? GraphicsLevel.Medium : GraphicsLevel.High;

    public static GraphicsLevel Current
    {
        // A stored name that no longer parses falls back to the platform default instead of
        // throwing.
        get => Enum.TryParse(Preferences.Default.Get(LevelKey, Default.ToString()), out GraphicsLevel level)
            ? level
            : Default;
        // Stored by name, so reordering the enum members does not change what a saved setting
        // means.
        set => Preferences.Default.Set(LevelKey, value.ToString());
    }

    /// <summary>Upper bound applied to every page's devicePixelRatio so WebGL render targets
    /// (canvas backing store, postprocessing FBOs) allocate at a fraction of the physical
    /// resolution. <c>null</c> on High leaves the page's own devicePixelRatio untouched for
    /// sharpest rendering.</summary>
    public static double? MaxPixelRatio(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => 1.0,
        GraphicsLevel.Medium => 1.5,
        _ => null
    };

    public static string Describe(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => "Lowest resolution and lighter effects. For older or weaker devices.",
        GraphicsLevel.Medium => "Lower resolution on sharp screens, balanced effects. Smooth on most phones.",
        _ => "Full screen resolution and every effect. Needs a strong GPU on phones.",
    };

    /// <summary>JavaScript injected before any page script in every WebView that can host a
    /// game runtime, following the same pattern as <see cref="IndexedDbPersistence"/>.
    /// Caps devicePixelRatio for the current level and publishes a frozen marker object.</summary>
    public static string HostScript()
    {
        var level = Current;
        var name = level.ToString().ToLowerInvariant();
        // The ceiling is formatted with the invariant culture so a comma decimal separator cannot
        // yield "1,5" and break the script.
        var cap = MaxPixelRatio(level) is { } ceiling
            ? $"var d=Object.getOwnPropertyDescriptor(window,'devicePixelRatio')||Object.getOwnPropertyDescriptor(Window.prototype,'devicePixelRatio');\n" +
              $"if(d&&d.get){{var g=d.get;Object.defineProperty(window,'devicePixelRatio',{{configurable:true,get:function(){{return Math.min(g.call(window),{ceiling.ToString(System.Globalization.CultureInfo.InvariantCulture)});}}}});}}"
            : string.Empty;
        // The marker is non-configurable and frozen, so page scripts can read the quality level
        // but cannot redefine or change it.
        return
            $"(function(){{{cap}Object.defineProperty(window,'__alratraGraphics',{{value:Object.freeze({{quality:'{name}'}})}});}})();\n";
    }
}

/// <summary>Trade-offs between rendering fidelity and frame rate on slow devices.</summary>
public enum GraphicsLevel
{
    Low,
    Medium,
    High
}
