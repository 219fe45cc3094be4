using Alratra.Hub.Views;

namespace Alratra.Hub;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        // Detail pages are not shell items — they are registered as routes.
        Routing.RegisterRoute("game", typeof(GamePage));
        Routing.RegisterRoute("inputtest", typeof(InputTestPage));  // input diagnostics
        Routing.RegisterRoute("store", typeof(StorePage));
        Routing.RegisterRoute("signin", typeof(SignInPage));
        Routing.RegisterRoute("account", typeof(AccountPage));
        Routing.RegisterRoute("settings", typeof(SettingsPage));
    }
}
