using System.Runtime.CompilerServices;
using System.Text.Json;
using Alratra.Host;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Views;
using Windows.Gaming.Input;
using Windows.System;

namespace Alratra.Hub.Tests;

/// <summary>The app's Essentials, Application.Current and dispatcher are process-wide: one hub at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class HubCollection : ICollectionFixture<MarketplaceFixture>
{
    public const string Name = "Hub";
}

internal static class Poll
{
    /// <summary>Polls a probe (off the main loop) until it gives a value other than null or false, and returns it.</summary>
    public static async Task<T> Until<T>(Func<T?> probe, TimeSpan? timeout = null, [CallerArgumentExpression(nameof(probe))] string what = "")
    {
        var deadline = DateTime.UtcNow + (timeout ?? HubRun.Timeout);
        while (true)
        {
            if (probe() is { } found && found is not false) return found;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Timed out waiting for {what}");
            await Task.Delay(20);
        }
    }
}

/// <summary>A hub started through the host's setup on a fresh data folder, pointed at the marketplace stand-in unless told.</summary>
internal sealed class HubRun : IDisposable
{
    private readonly TempDir _data = new();
    private readonly StringWriter _log = new();
    private readonly TextWriter _syncLog;

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private HubRun(MarketplaceFixture server, PlayerProfile? profile, bool pointAtServer)
    {
        if (profile is not null)
            new ProfileStore(_data["appdata/profiles"]).Link(profile);
        Hub = HubHost.Start(_data.Path, _syncLog = TextWriter.Synchronized(_log));
        if (pointAtServer)
            Hub.RunAsync(() => Service<StoreSession>().SetServerUrlAsync(server.Url)).Wait();
    }

    public RunningHub Hub { get; }

    public string DataDir => _data.Path;

    /// <summary>What the host logged so far (page changes, launcher calls, the app's log).</summary>
    public string Log
    {
        get { lock (_syncLog) return _log.ToString(); }
    }

    /// <param name="pointAtServer">false leaves the marketplace address unset, for a test to set it through the app.</param>
    public static HubRun Start(MarketplaceFixture server, PlayerProfile? profile = null, bool pointAtServer = true) => new(server, profile, pointAtServer);

    public static PlayerProfile Profile(string userName = "tester") =>
        new(Guid.NewGuid(), userName, userName, userName + "@test.local", "http://127.0.0.1", DateTimeOffset.UtcNow);

    public T Service<T>() where T : notnull => Hub.Services.GetRequiredService<T>();

    public Task<TPage> PageAsync<TPage>() where TPage : Page => Hub.WaitForPageAsync<TPage>(Timeout);

    /// <summary>Waits until a condition, evaluated on the main loop, holds.</summary>
    public Task UntilAsync(Func<bool> condition, TimeSpan? timeout = null, [CallerArgumentExpression(nameof(condition))] string what = "") =>
        Poll.Until(() => Hub.Invoke(condition), timeout, what);

    public Task GoToAsync(string route, ShellNavigationQueryParameters? parameters = null) =>
        Hub.RunAsync(() => parameters is null ? Shell.Current.GoToAsync(route) : Shell.Current.GoToAsync(route, parameters));

    /// <summary>Opens a route from the library and waits for its page.</summary>
    public async Task<TPage> OpenAsync<TPage>(string route, ShellNavigationQueryParameters? parameters = null) where TPage : Page
    {
        await PageAsync<LibraryPage>();
        await GoToAsync(route, parameters);
        return await PageAsync<TPage>();
    }

    /// <summary>Signs in to the marketplace through the app's client, signing up first (a new user unless named).</summary>
    public Task SignInAsync(string? userName = null)
    {
        var client = Service<MarketplaceClient>();
        var name = userName ?? "u" + Guid.NewGuid().ToString("N")[..12];
        return Hub.RunAsync(async () =>
        {
            try { await client.SignUpAsync(name, name + "@test.local", "secret1", "hub"); }
            catch (MarketplaceException) { await client.SignInAsync(name + "@test.local", "secret1", "hub"); }
        });
    }

    /// <summary>A game as the installer leaves it, in appdata/games/&lt;folder (the id unless told)&gt;/1.0.0.</summary>
    public InstalledGame InstallGame(string id, string? folder = null, bool development = false) =>
        WriteGame(Path.Combine(DataDir, "appdata/games", folder ?? id, "1.0.0"), id) with { IsDevelopment = development };

    /// <summary>A game's manifest (up to four players) and entry file, written into a folder.</summary>
    public static InstalledGame WriteGame(string dir, string id)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "index.html"), "<html></html>");
        File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(new
        {
            id, name = "Game " + id, version = "1.0.0", entry = "index.html", icon = "icon.png", players = new { min = 1, max = 4 },
        }));
        return new InstalledGame(new GameManifest { Id = id, Name = "Game " + id, Version = "1.0.0", Players = new GamePlayers { Max = 4 } }, dir);
    }

    /// <summary>The first element of a page (or view) that matches.</summary>
    public T Find<T>(Element root, Func<T, bool>? match = null) where T : Element => Hub.Invoke(() =>
        ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<T>().First(match ?? (_ => true)));

    public void Click(Button button) => Hub.Invoke(button.SendClicked);

    /// <summary>A controller button pressed, then released, each held until a frame's poll has read it.</summary>
    public async Task PressAsync(Gamepad pad, GamepadButtons button)
    {
        foreach (var buttons in new[] { button, GamepadButtons.None })
        {
            pad.SetReading(new GamepadReading { Buttons = buttons });
            var next = Hub.Invoke(() => Hub.Frames) + 1;
            while (Hub.Invoke(() => Hub.Frames) < next) await Task.Delay(5);
        }
    }

    public void Dispose()
    {
        Hub.Dispose();
        _data.Dispose();
    }
}

[Collection(HubCollection.Name)]
public class HubStartTests(MarketplaceFixture server)
{
    [Fact]
    public async Task Without_a_profile_the_window_opens_profile_setup()
    {
        using var run = HubRun.Start(server);

        await run.PageAsync<ProfileSetupPage>();
    }

    [Fact]
    public async Task With_a_linked_profile_it_opens_the_library_and_keys_reach_it()
    {
        using var run = HubRun.Start(server, HubRun.Profile());

        await run.PageAsync<LibraryPage>();
        Assert.True(run.Hub.PressKey(VirtualKey.Right));
    }
}
