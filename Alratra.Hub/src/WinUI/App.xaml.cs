/*
 * WinUI application object whose MAUI app is built by MauiProgram.CreateMauiApp.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Alratra.Hub.WinUI;

public partial class App : MauiWinUIApplication
{
	public App()
	{
		InitializeComponent();
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
