// The platform side the Windows App SDK head (Alratra.Hub/src/WinUI/Program.cs) gives the MAUI
// app, standing in here: the platform application (IPlatformApplication), the application and
// window handlers whose platform views are it and the stand-in WinUI window, and the animation
// ticker, which runs on the host's frames as WinUI's runs on CompositionTarget.Rendering.
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Handlers;

namespace Alratra.Host;

/// <summary>The platform application: the app's services and its MAUI application.</summary>
public sealed class HostPlatformApplication : IPlatformApplication
{
    public IServiceProvider Services { get; internal set; } = null!;

    public IApplication Application { get; internal set; } = null!;
}

/// <summary>The application's handler; its platform view is the platform application.</summary>
public sealed class HostApplicationHandler(HostPlatformApplication platformApplication)
    : ElementHandler<IApplication, HostPlatformApplication>(new PropertyMapper<IApplication, HostApplicationHandler>())
{
    protected override HostPlatformApplication CreatePlatformElement() => platformApplication;
}

/// <summary>The window's handler; its platform view is the stand-in WinUI window.</summary>
public sealed class StandInWindowHandler(Microsoft.UI.Xaml.Window platformWindow)
    : ElementHandler<IWindow, Microsoft.UI.Xaml.Window>(new PropertyMapper<IWindow, StandInWindowHandler>())
{
    protected override Microsoft.UI.Xaml.Window CreatePlatformElement() => platformWindow;
}

/// <summary>The animation ticker: fires on the host's frames while animations run.</summary>
public sealed class FrameTicker : ITicker
{
    public bool IsRunning { get; private set; }

    public bool SystemEnabled => true;

    public int MaxFps { get; set; } = 60;

    public Action? Fire { get; set; }

    public void Start() => IsRunning = true;

    public void Stop() => IsRunning = false;

    /// <summary>One frame: fires when running.</summary>
    public void OnFrame()
    {
        if (IsRunning) Fire?.Invoke();
    }
}
