/*
 * Windows entry point: Velopack's startup handling runs first, then WinUI starts and creates App.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;

namespace Alratra.Hub.WinUI;

public static class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		VelopackApp.Build().Run();

		WinRT.ComWrappersSupport.InitializeComWrappers();
		Application.Start((p) =>
		{
			var context = new DispatcherQueueSynchronizationContext(
				DispatcherQueue.GetForCurrentThread());
			// Set before App is created so that awaited continuations resume on the UI thread.
			SynchronizationContext.SetSynchronizationContext(context);
			_ = new App();
		});
	}
}
