// The host's setup, standing in for the Windows App SDK head (Alratra.Hub/src/WinUI/Program.cs
// and the MAUI WinUI application it starts), which cannot run here. It does the host's part and no
// more: Essentials for this machine, one main-thread loop, the MAUI application context, the app's
// window (created by the app) with the stand-in WinUI window as its platform view, frames, and
// page-change logging. Program.cs runs it; the tests use it for app-level tests.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using Windows.System;

namespace Alratra.Host;

public static class HubHost
{
    /// <summary>The frame period: about 60 frames a second.</summary>
    public static readonly TimeSpan FramePeriod = TimeSpan.FromSeconds(1.0 / 60);

    /// <summary>The data folder when none is given: ALRATRA_HUB_DATA, else ~/.alratra-hub.</summary>
    public static string DefaultDataDir =>
        Environment.GetEnvironmentVariable("ALRATRA_HUB_DATA") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alratra-hub");

    /// <summary>
    /// Starts the Hub: installs Essentials over <paramref name="dataDir"/>, starts the main loop,
    /// builds the app and creates its window there, and starts the frames. Log lines (page changes,
    /// launcher calls) go to <paramref name="log"/> (standard output by default).
    /// Essentials and the MAUI application are process-wide: one running hub at a time.
    /// </summary>
    public static RunningHub Start(string dataDir, TextWriter? log = null)
    {
        log = TextWriter.Synchronized(log ?? Console.Out);
        var loop = new MainLoop();
        try
        {
            MachineEssentials.Install(Path.GetFullPath(dataDir), typeof(Alratra.Hub.MauiProgram).Assembly, loop, log);
            var hub = loop.Invoke(() => Create(loop, log));
            hub.StartFrames();
            return hub;
        }
        catch
        {
            loop.Dispose();
            throw;
        }
    }

    // The platform's view focus (ViewHandler.MapFocus on Windows): a view's focus request goes to its
    // platform view. MAUI's plain net10.0 build leaves the request unanswered, and Focus() then
    // throws for any view with a handler.
    static HubHost() => ViewHandler.ViewCommandMapper.ModifyMapping(nameof(IView.Focus), (handler, _, args, _) =>
    {
        if (args is FocusRequest request)
            request.TrySetResult(handler.PlatformView is Microsoft.UI.Xaml.UIElement element && element.Focus(Microsoft.UI.Xaml.FocusState.Programmatic));
    });

    // What the MAUI WinUI application does at launch: the application scope, the application and
    // its handler, then a platform window, its window scope, the app's window and its handler.
    private static RunningHub Create(MainLoop loop, TextWriter log)
    {
        var platformApplication = new HostPlatformApplication();
        IPlatformApplication.Current = platformApplication;

        var mauiApp = Alratra.Hub.MauiProgram.CreateMauiApp();

        var ticker = new FrameTicker();
        var animations = new AnimationManager(ticker);

        var applicationContext = MakeApplicationScope(new MauiContext(mauiApp.Services), platformApplication);
        AddAnimations(applicationContext, ticker, animations);
        platformApplication.Services = applicationContext.Services;
        var application = applicationContext.Services.GetRequiredService<IApplication>();
        platformApplication.Application = application;
        SetHandler(application, new HostApplicationHandler(platformApplication), applicationContext);

        var nativeWindow = new Microsoft.UI.Xaml.Window();
        var windowContext = MakeWindowScope(applicationContext, nativeWindow, out var windowScope);
        AddAnimations(windowContext, ticker, animations);
        var hub = new RunningHub(loop, mauiApp, platformApplication, (Application)application, nativeWindow, windowScope, ticker, log);
        var window = (Window)application.CreateWindow(new ActivationState(windowContext));
        hub.SetWindow(window);
        SetHandler(window, new StandInWindowHandler(nativeWindow), windowContext);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        return hub;
    }

    // ElementExtensions.SetApplicationHandler / SetWindowHandler of the Windows head.
    private static void SetHandler(IElement element, IElementHandler handler, IMauiContext context)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
        if (handler.VirtualView != element) handler.SetVirtualView(element);
    }

    // The animation manager and ticker the platform provides, scoped to the app's contexts.
    private static void AddAnimations(IMauiContext context, ITicker ticker, IAnimationManager animations)
    {
        AddSpecific(context, ticker);
        AddSpecific(context, animations);
    }

    // MauiContextExtensions.MakeApplicationScope / MakeWindowScope and MauiContext.AddSpecific are
    // internal to Microsoft.Maui: called by reflection.
    private static readonly Type ContextExtensions =
        typeof(MauiContext).Assembly.GetType("Microsoft.Maui.MauiContextExtensions", throwOnError: true)!;

    private static IMauiContext MakeApplicationScope(IMauiContext context, object platformApplication) =>
        (IMauiContext)Internal(ContextExtensions, "MakeApplicationScope").Invoke(null, [context, platformApplication])!;

    private static IMauiContext MakeWindowScope(IMauiContext context, object platformWindow, out IServiceScope scope)
    {
        object?[] args = [context, platformWindow, null];
        var windowContext = (IMauiContext)Internal(ContextExtensions, "MakeWindowScope").Invoke(null, args)!;
        scope = (IServiceScope)args[2]!;
        return windowContext;
    }

    private static void AddSpecific<TService>(IMauiContext context, TService service) where TService : class =>
        Internal(typeof(MauiContext), "AddSpecific").MakeGenericMethod(typeof(TService)).Invoke(context, [service]);

    private static MethodInfo Internal(Type type, string name) =>
        type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
        ?? throw new MissingMethodException(type.FullName, name);
}

/// <summary>A started Hub: its main loop, app, window and the stand-in WinUI window.</summary>
public sealed class RunningHub : IDisposable
{
    private readonly IServiceScope _windowScope;
    private readonly FrameTicker _ticker;
    private readonly TextWriter _log;
    private readonly HashSet<Shell> _shells = [];
    private IDisposable? _frames;
    private bool _disposed;
    private Page? _lastPage;
    private string? _lastLine;

    internal RunningHub(MainLoop loop, MauiApp mauiApp, HostPlatformApplication platformApplication, Application application,
        Microsoft.UI.Xaml.Window nativeWindow, IServiceScope windowScope, FrameTicker ticker, TextWriter log)
    {
        Loop = loop;
        MauiApp = mauiApp;
        PlatformApplication = platformApplication;
        Application = application;
        NativeWindow = nativeWindow;
        _windowScope = windowScope;
        _ticker = ticker;
        _log = log;
        // A page given to the window is a page change as it is set (it may be replaced while it
        // appears, as the app does while creating its window); other pages when they appear. Pages
        // in a Shell are logged when the Shell has navigated, with the route.
        application.DescendantAdded += (_, e) =>
        {
            if (e.Element is Page { Parent: Microsoft.Maui.Controls.Window } page && page is not Shell) LogPage(page);
        };
        application.PageAppearing += (_, page) =>
        {
            if (ShellOf(page) is null) LogPage(page);
        };
    }

    internal void SetWindow(Window window)
    {
        Window = window;
        window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page)) Loop.Post(ShowShellContent);
        };
        Loop.Post(ShowShellContent);
    }

    public MainLoop Loop { get; }

    public MauiApp MauiApp { get; }

    public HostPlatformApplication PlatformApplication { get; }

    /// <summary>The app's services (the application scope).</summary>
    public IServiceProvider Services => PlatformApplication.Services;

    public Application Application { get; }

    /// <summary>The app's window.</summary>
    public Window Window { get; private set; } = null!;

    /// <summary>The stand-in WinUI window behind the app's window.</summary>
    public Microsoft.UI.Xaml.Window NativeWindow { get; }

    /// <summary>Frames raised so far.</summary>
    public long Frames { get; private set; }

    /// <summary>Raised on the loop with the page now shown (see <see cref="CurrentPage"/>).</summary>
    public event Action<Page>? PageChanged;

    /// <summary>The page shown: the top modal page, else the Shell's current page, else the window's page. Read it on the loop.</summary>
    public Page? CurrentPage =>
        Window.Page?.Navigation.ModalStack.LastOrDefault()
        ?? (Window.Page is Shell shell ? shell.CurrentPage ?? shell : Window.Page);

    /// <summary>Runs work on the main loop and waits for it.</summary>
    public void Invoke(Action work) => Loop.Invoke(work);

    /// <summary>Runs work on the main loop and waits for its result.</summary>
    public T Invoke<T>(Func<T> work) => Loop.Invoke(work);

    /// <summary>Runs asynchronous work on the main loop; its awaits resume there.</summary>
    public Task RunAsync(Func<Task> work) => Loop.RunAsync(work);

    /// <summary>Runs asynchronous work on the main loop; its awaits resume there.</summary>
    public Task<T> RunAsync<T>(Func<Task<T>> work) => Loop.RunAsync(work);

    /// <summary>A key typed on the window: key down then key up, on the main loop. Returns whether the key down was handled.</summary>
    public bool PressKey(VirtualKey key) => Loop.Invoke(() =>
    {
        bool handled = NativeWindow.RaiseKeyDown(key);
        NativeWindow.RaiseKeyUp(key);
        return handled;
    });

    /// <summary>Waits until the page shown is a <typeparamref name="TPage"/>.</summary>
    public async Task<TPage> WaitForPageAsync<TPage>(TimeSpan timeout) where TPage : Page
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (Invoke(() => CurrentPage) is TPage page) return page;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"{typeof(TPage).Name} not shown within {timeout}; showing {Invoke(() => CurrentPage)?.GetType().Name ?? "nothing"}.");
            await Task.Delay(20);
        }
    }

    internal void StartFrames() => _frames = Loop.StartFrames(HubHost.FramePeriod, () =>
    {
        Frames++;
        Microsoft.UI.Xaml.Media.CompositionTarget.RaiseRendering();
        _ticker.OnFrame();
    });

    /// <summary>Stops the frames, disposes the app's services and stops the main loop.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _frames?.Dispose();
        try
        {
            Loop.RunAsync(async () =>
            {
                _windowScope.Dispose();
                await MauiApp.DisposeAsync();
            }).Wait(TimeSpan.FromSeconds(10));
        }
        finally
        {
            if (IPlatformApplication.Current == PlatformApplication) IPlatformApplication.Current = null!;
            Loop.Dispose();
        }
    }

    // What the platform's Shell view does when it shows a Shell or navigates in it: the current
    // content's page is made (once the Shell is the window's page, so it finds the window's services).
    private void ShowShellContent()
    {
        if (Window.Page is not Shell shell) return;
        if (_shells.Add(shell)) shell.Navigated += (_, _) => ShowShellContent();
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content) content.GetOrCreateContent();
        if (CurrentPage is { } page) LogPage(page);
    }

    private static Shell? ShellOf(Element? element)
    {
        while (element is not null and not Shell) element = element.Parent;
        return element as Shell;
    }

    private void LogPage(Page page)
    {
        string route = ShellOf(page)?.CurrentState?.Location is { } location ? $" route: {location}" : "";
        string line = $"page: {page.GetType().Name}{route}";
        if (page == _lastPage && line == _lastLine) return;
        _lastPage = page;
        _lastLine = line;
        _log.WriteLine(line);
        ConnectAppViews(page);
        PageChanged?.Invoke(page);
    }

    // What the platform's page view does with a shown page: its views get their handlers and
    // platform views. Only the app's own handlers (ConfigureMauiHandlers) make a platform view here,
    // since MAUI's built-in controls have none on plain net10.0, so only those views are connected.
    private void ConnectAppViews(Page page)
    {
        if (Window?.Handler?.MauiContext is not { } context) return;
        foreach (var view in page.GetVisualTreeDescendants().OfType<IView>())
            if (view.Handler is null && context.Handlers.GetHandlerType(view.GetType()) is { } type
                && type.Assembly == typeof(Alratra.Hub.MauiProgram).Assembly)
                view.ToHandler(context);
    }
}
