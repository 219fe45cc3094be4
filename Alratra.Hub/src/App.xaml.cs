using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Services;
using Alratra.Hub.Views;

namespace Alratra.Hub;

public partial class App : Application
{
    readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
        UiSounds.PreloadAsync();               // preload once, so button sounds are ready from the first tap
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var profiles = _services.GetRequiredService<ProfileStore>();   // first run: choose before the hub
        var updater = _services.GetRequiredService<AppUpdater>();      // gate: ensure up to date BEFORE the hub launches
        // The factory runs only after the update gate is passed, so nothing below starts on an
        // outdated build.
        return new Window(new UpdateGatePage(updater, () =>
        {
            // single control server for the whole app — local mgmt + the tools' devhost; up before the UI
            _services.GetRequiredService<Services.RemoteControlHost>().Start();
            // A failed load sends the user to profile setup instead of the hub.
            return profiles.TryLoad()
                ? new AppShell()
                : _services.GetRequiredService<ProfileSetupPage>();
        }));
    }
}
