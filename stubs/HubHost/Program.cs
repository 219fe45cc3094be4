// The start on this machine: stands in for the Windows App SDK head (Alratra.Hub/src/WinUI/Program.cs),
// which cannot run here. Starts the Hub through HubHost, then raises each key name typed on standard
// input (a Windows.System.VirtualKey name: Down, Enter, Escape, X, GamepadA, ...) as the window's key
// down and up. A line "quit" or Ctrl+C ends it; the end of input does not.
//
//   dotnet run --project stubs/HubHost [-- --data <dir>]     (or ALRATRA_HUB_DATA=<dir>; default ~/.alratra-hub)
using Alratra.Host;
using Velopack;
using Windows.System;

// As on Windows, first, so Velopack can handle its install and update hooks.
VelopackApp.Build().Run();

string dataDir = HubHost.DefaultDataDir;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] is "--data" && i + 1 < args.Length) dataDir = args[++i];
    else if (args[i].StartsWith("--data=", StringComparison.Ordinal)) dataDir = args[i]["--data=".Length..];
}

Console.WriteLine($"host: data {Path.GetFullPath(dataDir)}");
using var hub = HubHost.Start(dataDir);

var quit = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    quit.TrySetResult();
};

var input = new Thread(() =>
{
    while (Console.In.ReadLine() is { } line)
    {
        line = line.Trim();
        if (line.Length == 0) continue;
        if (line.Equals("quit", StringComparison.OrdinalIgnoreCase))
        {
            quit.TrySetResult();
            return;
        }
        if (!Enum.TryParse<VirtualKey>(line, ignoreCase: true, out var key) || !Enum.IsDefined(key))
        {
            Console.WriteLine($"host: not a key name: {line}");
            continue;
        }
        try
        {
            bool handled = hub.PressKey(key);
            Console.WriteLine($"key: {key}{(handled ? " (handled)" : "")}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"key: {key} failed: {ex}");
        }
    }
    // End of input: keep running until "quit", Ctrl+C or being killed.
}) { IsBackground = true, Name = "stdin" };
input.Start();

await quit.Task;
Console.WriteLine("host: quit");
