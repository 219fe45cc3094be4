using Alratra.Host;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Views;
using Microsoft.Extensions.DependencyInjection;
using Windows.System;

namespace Alratra.Hub.Tests;

/// <summary>The app's Essentials, Application.Current and dispatcher are process-wide: one hub at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class HubCollection : ICollectionFixture<MarketplaceFixture>
{
    public const string Name = "Hub";
}

/// <summary>A hub started through the host's setup on a fresh data folder, pointed at the marketplace stand-in.</summary>
internal sealed class HubRun : IDisposable
{
    private readonly TempDir _data = new();
    private readonly StringWriter _log = new();
    private readonly TextWriter _syncLog;

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private HubRun(MarketplaceFixture server, PlayerProfile? profile)
    {
        if (profile is not null)
            new ProfileStore(_data["appdata/profiles"]).Link(profile);
        Hub = HubHost.Start(_data.Path, _syncLog = TextWriter.Synchronized(_log));
        Hub.RunAsync(() => Hub.Services.GetRequiredService<StoreSession>().SetServerUrlAsync(server.Url)).Wait();
    }

    public RunningHub Hub { get; }

    public string DataDir => _data.Path;

    /// <summary>What the host logged so far (page changes, launcher calls, the app's log).</summary>
    public string Log
    {
        get { lock (_syncLog) return _log.ToString(); }
    }

    public static HubRun Start(MarketplaceFixture server, PlayerProfile? profile = null) => new(server, profile);

    public static PlayerProfile Profile(string userName = "tester") =>
        new(Guid.NewGuid(), userName, userName, userName + "@test.local", "http://127.0.0.1", DateTimeOffset.UtcNow);

    public T Service<T>() where T : notnull => Hub.Services.GetRequiredService<T>();

    public Task<TPage> PageAsync<TPage>() where TPage : Page => Hub.WaitForPageAsync<TPage>(Timeout);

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
