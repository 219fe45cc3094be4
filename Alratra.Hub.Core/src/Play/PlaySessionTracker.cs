using Microsoft.Extensions.Logging;
using Alratra.Contracts.Api;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Store;

namespace Alratra.Hub.Core.Play;

/// <summary>
/// Records how long this hub plays each game and uploads the history. Records are kept in a
/// local file until the marketplace confirms it has stored them, so a lost connection loses
/// nothing: every time we are online the pending records are pushed and then deleted.
/// Each record lives on this device: `deviceId` is the install's immutable id, which keeps the
/// same hub's history separate even if its IP address, custom name or model later changes.
/// </summary>
public sealed class PlaySessionTracker
{
    private readonly PlaySessionStore _store;
    private readonly MarketplaceClient _client;
    private readonly IDeviceDescriptor _device;
    private readonly ILogger<PlaySessionTracker> _logger;
    /// <summary>Server cap per request (MaxSessionsPerBatch); syncing in batches keeps a long
    /// offline run-up from being lost to that cap.</summary>
    public const int BatchSize = 100;

    /// <summary>
    /// _lock guards _current and the open rows; _syncLock only keeps uploads from overlapping, so a
    /// sync never blocks a start or end.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private PlaySessionRow? _current;

    public PlaySessionTracker(PlaySessionStore store, MarketplaceClient client,
                              IDeviceDescriptor device, ILogger<PlaySessionTracker> logger)
    {
        _store = store;
        _client = client;
        _device = device;
        _logger = logger;
    }

    public PlaySessionRow? Current => _current;

    /// <summary>Closes any session left open by an earlier run (crash, hard restart), flagging it
    /// incomplete. Call once at startup, before anything launches.</summary>
    public async Task RecoverAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var openOnDisk = await _store.GetOpenAsync(_device.Id).ConfigureAwait(false);
            foreach (var row in openOnDisk)
            {
                // The real end time is unknown, so the session is closed with zero length rather
                // than guessed; Incomplete tells the server why.
                row.EndedAtTicks = row.StartedAtTicks;
                row.Incomplete = true;
                await _store.UpdateAsync(row).ConfigureAwait(false);
                _logger.LogInformation("Closed the session of {Name} left open by a previous run", row.Name);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Game opened: closes any previous session first, then starts one (counted from now, not
    /// from when it was requested). Launching the same version again just keeps the session.
    /// </summary>
    public async Task StartAsync(InstalledGame game)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.UtcNow;

            // The package id compares case-insensitively but the version exactly, so a different
            // version closes the old session and opens a new one.
            if (_current is not null
                && string.Equals(_current.PackageId, game.Id, StringComparison.OrdinalIgnoreCase)
                && _current.Version == game.Version)
            {
                return; // Still playing this exact version.
            }

            // The previous session must be closed before the stale scan; otherwise it would be
            // found open and closed again by the loop.
            await CloseCurrentAsync(now).ConfigureAwait(false);

            // Defensive: rows left open in memory's place (e.g. an update interrupted) are closed too.
            var stale = await _store.GetOpenAsync(_device.Id).ConfigureAwait(false);
            foreach (var row in stale)
            {
                // Stale rows are ended at now without the Incomplete flag, unlike rows recovered
                // at startup.
                row.EndedAtTicks = now.UtcTicks;
                await _store.UpdateAsync(row).ConfigureAwait(false);
            }

            _current = new PlaySessionRow
            {
                Id = Guid.NewGuid().ToString("N"),
                DeviceId = _device.Id,
                PackageId = game.Id,
                Name = game.Name,
                Version = game.Version,
                UserId = _client.Session.User?.Id,
                StartedAtTicks = now.UtcTicks,
            };
            await _store.InsertAsync(_current).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so a storage error never blocks the game from
            // launching.
            _logger.LogWarning(ex, "Could not record the start of {Game}", game.Name);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Game closed (by the person, by dying, or by shutting the hub down): ends the open
    /// session, then tries to upload whatever is pending.</summary>
    public async Task EndAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await CloseCurrentAsync(DateTimeOffset.UtcNow).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not record the end of the session");
        }
        finally
        {
            _lock.Release();
        }

        // Fire and forget: shutting the hub down must not wait on the network.
        _ = SyncAsync();
    }

    private async Task CloseCurrentAsync(DateTimeOffset at)
    {
        if (_current is null)
        {
            return;
        }
        // Clamped to the start so a clock moved backwards cannot produce a negative length; e.g.
        // start 500, end 400 stores 500.
        _current.EndedAtTicks = Math.Max(at.UtcTicks, _current.StartedAtTicks);
        await _store.UpdateAsync(_current).ConfigureAwait(false);
        // Cleared only after the update succeeds; if it throws, the session stays current and is
        // closed again on the next start or end.
        _current = null;
    }

    /// <summary>
    /// Uploads every closed session still held locally, oldest first, in <see cref="BatchSize"/>
    /// batches, removing each batch only once the marketplace has accepted it. Safe to call at
    /// any time, including while a session is open. Returns how many were uploaded.
    /// </summary>
    public async Task<int> SyncAsync(CancellationToken ct = default)
    {
        // Signed-out devices keep everything locally; nothing is read or deleted.
        if (!_client.Session.IsSignedIn)
        {
            return 0;
        }
        // A zero timeout means a second caller returns 0 at once instead of queueing behind the
        // running sync.
        if (!await _syncLock.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return 0; // A sync of this very hub is already running.
        }

        try
        {
            var synced = 0;
            // Each pass reads the oldest batch again, because the previous accepted rows were
            // deleted.
            while (!ct.IsCancellationRequested)
            {
                var batch = await _store.GetClosedAsync(_device.Id, BatchSize).ConfigureAwait(false);
                if (batch.Count == 0)
                {
                    break;
                }

                var accepted = await _client.PushSessionsAsync(
                    _device.Id, batch.Select(ToDto).ToList(), ct).ConfigureAwait(false);
                if (accepted is null || accepted.Count == 0)
                {
                    break; // Offline or rejected; leave the records to retry later.
                }

                // Only the ids the server returned are deleted, so rows it did not accept stay for
                // the next sync.
                synced += await _store.DeleteAsync(accepted).ConfigureAwait(false);
                if (accepted.Count < batch.Count)
                {
                    // Without this stop, a server that keeps accepting part of each batch could
                    // make the loop run again and again.
                    break; // The server stopped early (device or history cap): re-push next time.
                }
            }

            if (synced > 0)
            {
                _logger.LogInformation("Synced {Count} play session(s) to the marketplace", synced);
            }
            return synced;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Play session sync failed; will retry");
            return 0;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private static PlaySessionDto ToDto(PlaySessionRow r) =>
        new(r.Id, r.PackageId, r.Name, r.Version, r.StartedAt, r.EndedAt, r.Incomplete, r.UserId);
}
