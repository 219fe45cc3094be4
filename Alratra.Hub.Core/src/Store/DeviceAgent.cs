using Microsoft.Extensions.Logging;
using Alratra.Contracts.Api;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Play;
using Alratra.Hub.Core.Services;

namespace Alratra.Hub.Core.Store;

/// <summary>
/// The device's side of the marketplace's remote control. While signed in it reports the device,
/// its installed titles and the running one on each heartbeat, carries out the commands the answer
/// brings (install, uninstall, launch, stop), reports each result, and uploads pending play
/// sessions. Signed out or offline, it waits for the next beat.
/// </summary>
public sealed class DeviceAgent
{
    private readonly MarketplaceClient _client;
    private readonly IGameLibrary _library;
    private readonly StoreInstaller _storeInstaller;
    private readonly GamePackageInstaller _installer;
    private readonly IDeviceDescriptor _device;
    private readonly PlaySessionTracker _sessions;
    private readonly ILogger<DeviceAgent> _logger;
    private readonly TimeSpan _interval;
    private volatile InstalledGame? _running;
    private int _started;

    public DeviceAgent(MarketplaceClient client, IGameLibrary library, StoreInstaller storeInstaller,
                       GamePackageInstaller installer, IDeviceDescriptor device, PlaySessionTracker sessions,
                       ILogger<DeviceAgent> logger, TimeSpan? interval = null)
    {
        _client = client;
        _library = library;
        _storeInstaller = storeInstaller;
        _installer = installer;
        _device = device;
        _sessions = sessions;
        _logger = logger;
        _interval = interval ?? TimeSpan.FromSeconds(15);
    }

    /// <summary>Raised after a command installed or removed a game.</summary>
    public event EventHandler? LibraryChanged;

    /// <summary>Raised with the package id a launch command names.</summary>
    public event EventHandler<string>? LaunchRequested;

    /// <summary>Raised when a stop command arrives.</summary>
    public event EventHandler? StopRequested;

    /// <summary>Records the game on screen (null when none), reported on the next heartbeat.</summary>
    public void SetRunning(InstalledGame? game) => _running = game;

    /// <summary>Starts the heartbeat loop for the app's lifetime; a second call does nothing.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;
        _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        while (true)
        {
            try
            {
                await BeatAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An offline or failing marketplace only delays the next beat.
                _logger.LogDebug(ex, "Device heartbeat failed; retrying");
            }
            await Task.Delay(_interval).ConfigureAwait(false);
        }
    }

    private async Task BeatAsync()
    {
        if (!_client.Session.IsSignedIn)
            return;

        var installed = await _library.GetInstalledGamesAsync().ConfigureAwait(false);
        var running = _running;
        var request = new DeviceHeartbeatRequest(_device.Id, _device.Name, _device.Platform, _device.Manufacturer,
            _device.Model, _device.OsVersion, _device.AppVersion, _device.Controllers,
            installed.Select(g => new DeviceTitleDto(g.Id, g.Version)).ToList(),
            running is null ? null : new RunningTitleDto(running.Id, running.Version));

        var answer = await _client.HeartbeatAsync(request).ConfigureAwait(false);
        foreach (var command in answer?.Commands ?? [])
        {
            string? error = null;
            try
            {
                error = await RunCommandAsync(command).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (error is not null)
                _logger.LogWarning("Device command {Kind} {PackageId} failed: {Error}", command.Kind, command.PackageId, error);
            await _client.ReportCommandAsync(_device.Id, command.Id, error is null, error).ConfigureAwait(false);
        }

        await _sessions.SyncAsync().ConfigureAwait(false);
    }

    /// <summary>Carries out one command; returns null on success, otherwise why it failed.</summary>
    private async Task<string?> RunCommandAsync(DeviceCommandDto command)
    {
        switch (command.Kind)
        {
            case DeviceCommandKinds.Install:
                await _storeInstaller.InstallLatestAsync(command.PackageId).ConfigureAwait(false);
                LibraryChanged?.Invoke(this, EventArgs.Empty);
                return null;
            case DeviceCommandKinds.Uninstall:
                if (!_installer.Uninstall(command.PackageId))
                    return $"'{command.PackageId}' is not installed.";
                LibraryChanged?.Invoke(this, EventArgs.Empty);
                return null;
            case DeviceCommandKinds.Launch:
                // Judged as RemoteControlHost judges it, so a title it would not open is reported failed.
                var games = await _library.GetInstalledGamesAsync().ConfigureAwait(false);
                if (!games.Any(g => string.Equals(g.Id, command.PackageId, StringComparison.OrdinalIgnoreCase) && g.CanLaunch))
                    return $"'{command.PackageId}' is not installed or cannot launch.";
                LaunchRequested?.Invoke(this, command.PackageId);
                return null;
            case DeviceCommandKinds.Stop:
                StopRequested?.Invoke(this, EventArgs.Empty);
                return null;
            default:
                return $"Unknown command '{command.Kind}'.";
        }
    }
}
