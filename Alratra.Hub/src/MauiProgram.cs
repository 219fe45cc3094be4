using Microsoft.Maui.LifecycleEvents;
#if WINDOWS
using Microsoft.UI.Windowing;
#endif
using Alratra.Hub.Controls;
using Alratra.Hub.Core.Play;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Handlers;
using Alratra.Hub.Services;
using Alratra.Hub.Services.Input;
using Alratra.Hub.ViewModels;
using Alratra.Hub.Views;

namespace Alratra.Hub;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			})
			.ConfigureMauiHandlers(handlers =>
			{
				handlers.AddHandler<GameWebView, GameWebViewHandler>();   // the in-Hub game host surface
			})
			.ConfigureLifecycleEvents(events =>
			{
#if WINDOWS
				// A game hub is borderless: no title bar, and the canvas reaches every screen edge, so games
				// fit the whole display. F11 toggles back to a windowed size.
				events.AddWindows(windows => windows.OnWindowCreated(window => FullScreen.Apply(window)));
#endif
			});

		Alratra.Hub.Controls.VideoView.ConfigureHandler();   // install the video handler once

		// Games store under this device's local app data.
		var gamesRoot = Path.Combine(FileSystem.AppDataDirectory, "games");

		// Local profiles path.
		builder.Services.AddSingleton(new ProfileStore(Path.Combine(FileSystem.AppDataDirectory, "profiles")));
		builder.Services.AddTransient<ProfileSetupViewModel>();
		builder.Services.AddTransient<ProfileSetupPage>();

		builder.Services.AddSingleton<IGameLibrary>(new FileSystemGameLibrary(gamesRoot));
		builder.Services.AddSingleton(new GamePackageInstaller(gamesRoot));
		builder.Services.AddSingleton(new GameStorageResets(gamesRoot));

		// The game data service the Hub itself answers on its control server.
		builder.Services.AddSingleton<GameDataService>();
		builder.Services.AddSingleton<DeviceResetService>();

		// Self-update (Velopack). One singleton.
		builder.Services.AddSingleton<AppUpdater>();

		builder.Services.AddSingleton<GameInputService>();

		builder.Services.AddTransient<LibraryViewModel>();
		builder.Services.AddTransient<LibraryPage>();
		builder.Services.AddTransient<GamePage>();
		builder.Services.AddTransient<InputTestViewModel>();   // diagnostic page
		builder.Services.AddTransient<InputTestPage>();

		// ── Alratra Store: session, token store and marketplace client ──
		// One default control server.
		const string defaultServer = "https://store.example";
		builder.Services.AddSingleton<ITokenStore, SecureTokenStore>();
		builder.Services.AddSingleton(sp => new StoreSession(sp.GetRequiredService<ITokenStore>(), defaultServer));
		builder.Services.AddSingleton(new HttpClient { Timeout = TimeSpan.FromMinutes(10) });   // large artifacts
		builder.Services.AddSingleton<MarketplaceClient>();
		builder.Services.AddSingleton<DeveloperMode>();
		builder.Services.AddSingleton<DevGameScanner>();
		builder.Services.AddSingleton<DevGamePublisher>(sp => new DevGamePublisher(
			sp.GetRequiredService<MarketplaceClient>(), FileSystem.CacheDirectory, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DevGamePublisher>>()));
		builder.Services.AddSingleton<StoreInstaller>(sp => new StoreInstaller(
			sp.GetRequiredService<MarketplaceClient>(), sp.GetRequiredService<GamePackageInstaller>(), FileSystem.CacheDirectory, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<StoreInstaller>>()));
		// Play sessions (the Hub's local journal) + the device agent the control host routes to.
		builder.Services.AddSingleton<IDeviceDescriptor, HubDeviceDescriptor>();
		builder.Services.AddSingleton(new PlaySessionStore(Path.Combine(FileSystem.AppDataDirectory, "sessions.db3")));
		builder.Services.AddSingleton<PlaySessionTracker>();
		builder.Services.AddSingleton<DeviceAgent>();
		builder.Services.AddSingleton<RemoteControlHost>();      // the SINGLE control server for the app; started at launch.
		builder.Services.AddSingleton<StoreCatalogCache>();               // catalog cache
		builder.Services.AddTransient<StoreViewModel>();
		builder.Services.AddTransient<StorePage>();
		builder.Services.AddTransient<SignInViewModel>();
		builder.Services.AddTransient<SignInPage>();
		builder.Services.AddTransient<AccountViewModel>();
		builder.Services.AddTransient<AccountPage>();
		builder.Services.AddTransient<SettingsViewModel>();
		builder.Services.AddTransient<SettingsPage>();

		return builder.Build();
	}
}

#if WINDOWS
/// <summary>Borderless full-screen: hide the caption/title bar entirely, with F11 as the
/// toggle back to a windowed presenter.</summary>
static class FullScreen
{
	public static void Apply(Microsoft.UI.Xaml.Window window)
	{
		window.AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
		// F11 toggle: register on the window's content element once it exists (content is set by Maui by first activation).
		var hooked = false;
		window.Activated += (_, _) =>
		{
			if (hooked || window.Content is not { } root) return;
			hooked = true;
			root.PreviewKeyDown += (_, e) =>
			{
				if (e.Key != Windows.System.VirtualKey.F11) return;
				Toggle(window);
				e.Handled = true;
			};
		};
	}

	static void Toggle(Microsoft.UI.Xaml.Window window)
	{
		window.AppWindow.SetPresenter(window.AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen
			? AppWindowPresenterKind.Overlapped    // windowed
			: AppWindowPresenterKind.FullScreen);
	}
}

static class GameScreen
{
	public static void Enter(string orientation) { }
	public static void Exit() { }
}
#endif
