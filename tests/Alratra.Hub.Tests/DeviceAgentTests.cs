/*
 * Tests DeviceAgent end to end against the marketplace fixture. StartAgentAsync wires the agent to
 * a file-system library, a store installer and a play session tracker under a temp folder, starts
 * it and waits until the server lists this device. RunAsync queues a command on the server and
 * polls until it is no longer "pending", returning it whether it succeeded or failed. A new device
 * id is drawn for each test instance, so commands and sessions on the shared server stay apart.
 */
using Alratra.Contracts.Api;
using Alratra.Hub.Core.Play;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Store;
using Alratra.Marketplace;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alratra.Hub.Tests;

public class DeviceAgentTests(MarketplaceFixture server) : IClassFixture<MarketplaceFixture>, IDisposable
{
    private sealed class TestDevice : IDeviceDescriptor
    {
        public string Id { get; } = "box-" + Guid.NewGuid().ToString("N");
        public string Name => "Test box";
        public string Platform => "linux";
        public string? Manufacturer => null;
        public string? Model => null;
        public string? OsVersion => null;
        public string AppVersion => "1.0.0";
        public int Controllers => 4;
    }

    private readonly TempDir _temp = new();
    private readonly TestDevice _device = new();
    public void Dispose() => _temp.Dispose();

    private async Task<DeviceAgent> StartAgentAsync(PlaySessionStore sessions)
    {
        var client = await server.SignedInClientAsync();
        // The installer and the library share one games folder, so a package the store installer
        // writes is what the library reads back, both for the agent and for the check after
        // install.
        var installer = new GamePackageInstaller(_temp["games"]);
        var agent = new DeviceAgent(client, new FileSystemGameLibrary(_temp["games"]),
            new StoreInstaller(client, installer, _temp["cache"], NullLogger<StoreInstaller>.Instance), installer, _device,
            new PlaySessionTracker(sessions, client, _device, NullLogger<PlaySessionTracker>.Instance),
            NullLogger<DeviceAgent>.Instance, TimeSpan.FromMilliseconds(100));
        agent.Start();
        // Start returns before the device is registered, so the helper waits until the server
        // lists this device id.
        await Poll.Until(() => server.State.Devices().FirstOrDefault(d => d.DeviceId == _device.Id));
        return agent;
    }

    private Task<CommandView> RunAsync(string kind, string packageId)
    {
        var queued = server.State.QueueCommand(_device.Id, kind, packageId);
        // The command is found again by its id, and its state is only checked after it has left
        // "pending".
        return Poll.Until(() => server.State.Commands(_device.Id).FirstOrDefault(c => c.Id == queued.Id && c.State != "pending"));
    }

    [Fact]
    public async Task An_install_command_installs_the_game_and_is_reported_done()
    {
        var agent = await StartAgentAsync(new PlaySessionStore(_temp["sessions.db3"]));
        var changed = false;
        agent.LibraryChanged += (_, _) => changed = true;

        var result = await RunAsync(DeviceCommandKinds.Install, "dev.test.pong");

        Assert.Equal("succeeded", result.State);
        Assert.True(changed);
        var game = Assert.Single(await new FileSystemGameLibrary(_temp["games"]).GetInstalledGamesAsync());
        Assert.Equal("dev.test.pong", game.Id);
    }

    [Fact]
    public async Task A_launch_command_raises_LaunchRequested_for_an_installed_game_and_a_missing_package_fails()
    {
        var agent = await StartAgentAsync(new PlaySessionStore(_temp["sessions.db3"]));
        var launched = new TaskCompletionSource<string>();
        agent.LaunchRequested += (_, id) => launched.TrySetResult(id);

        // A package that is neither in the store nor installed makes both Install and Launch fail
        // with a non-empty error, and neither raises LaunchRequested.
        foreach (var kind in new[] { DeviceCommandKinds.Install, DeviceCommandKinds.Launch })
        {
            var failed = await RunAsync(kind, "dev.test.missing");
            Assert.Equal("failed", failed.State);
            Assert.False(string.IsNullOrEmpty(failed.Error));
        }
        Assert.False(launched.Task.IsCompleted);

        await RunAsync(DeviceCommandKinds.Install, "dev.test.pong");
        // The launch succeeds with the id in different case, and LaunchRequested carries the id as
        // the command spelled it.
        Assert.Equal("succeeded", (await RunAsync(DeviceCommandKinds.Launch, "DEV.test.pong")).State);
        Assert.Equal("DEV.test.pong", await launched.Task);
    }

    [Fact]
    public async Task Closed_play_sessions_are_uploaded_and_removed_locally()
    {
        var sessions = new PlaySessionStore(_temp["sessions.db3"]);
        var now = DateTimeOffset.UtcNow;
        // A closed session, one with EndedAtTicks set, is written before the agent starts, so the
        // agent has to find it in the store and upload it.
        await sessions.InsertAsync(new PlaySessionRow
        {
            Id = "s1", DeviceId = _device.Id, PackageId = "dev.test.pong", Name = "Pong", Version = "1.0.0",
            StartedAtTicks = now.AddMinutes(-5).UtcTicks, EndedAtTicks = now.UtcTicks,
        });

        await StartAgentAsync(sessions);

        await Poll.Until(() => server.State.Devices().Single(d => d.DeviceId == _device.Id).Sessions.FirstOrDefault(s => s.Id == "s1"));
        // The server can list the session before the local row is gone, so this waits up to 100 ×
        // 50 ms = 5 s for the closed count to reach zero.
        for (var i = 0; i < 100 && await sessions.CountClosedAsync(_device.Id) > 0; i++)
            await Task.Delay(50);
        Assert.Equal(0, await sessions.CountClosedAsync(_device.Id));
    }
}
