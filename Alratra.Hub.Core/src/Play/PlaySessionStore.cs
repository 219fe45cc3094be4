using System.Linq.Expressions;
using SQLite;

namespace Alratra.Hub.Core.Play;

/// <summary>One play session: a game being open, from the moment it launches until it closes. A
/// session that is open when the app crashes is closed on next start, flagged <see cref="Incomplete"/>.</summary>
[Table("PlaySessions")]
public sealed class PlaySessionRow
{
    [PrimaryKey] public string Id { get; set; } = string.Empty;

    /// <summary>Install id: sessions are never merged across devices.</summary>
    [Indexed] public string DeviceId { get; set; } = string.Empty;

    public string PackageId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; }
    /// <summary>Who was signed in when it was played; null when nobody was.</summary>
    public string? UserId { get; set; }
    public long StartedAtTicks { get; set; }
    public long? EndedAtTicks { get; set; }
    public bool Incomplete { get; set; }

    /// <summary>
    /// Ticks are stored as UTC, so the offset is always zero; converting back never applies the
    /// local time zone.
    /// </summary>
    [Ignore] public DateTimeOffset StartedAt => new(StartedAtTicks, TimeSpan.Zero);
    [Ignore] public DateTimeOffset? EndedAt => EndedAtTicks is { } t ? new DateTimeOffset(t, TimeSpan.Zero) : null;

    /// <summary>
    /// A row is open exactly while it has no end time; the store's open and closed queries use the
    /// same test.
    /// </summary>
    [Ignore] public bool IsOpen => EndedAtTicks is null;
}

/// <summary>
/// Persistent store for play sessions, kept in its own small file so the launcher's session
/// history can be cleared without losing installed games. A single async connection is shared
/// behind a semaphore, the same shape as the rest of the hub's stores.
/// </summary>
public sealed class PlaySessionStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SQLiteAsyncConnection? _db;

    public PlaySessionStore(string databasePath) => DatabasePath = databasePath;

    public string DatabasePath { get; }

    /// <summary>
    /// Lazily opens the shared connection. The unlocked check is the fast path; the second check
    /// under the gate stops two first callers from each creating the table and a connection.
    /// </summary>
    private async Task<SQLiteAsyncConnection> DbAsync()
    {
        if (_db is not null)
        {
            return _db;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_db is null)
            {
                // SQLite will not create missing folders, so the directory must exist before the
                // file is opened.
                Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
                var db = new SQLiteAsyncConnection(DatabasePath,
                    SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex,
                    storeDateTimeAsTicks: true);
                // Creating the table is idempotent, so it is safe on every first open of an
                // existing file.
                await db.CreateTableAsync<PlaySessionRow>().ConfigureAwait(false);
                _db = db;
            }
            return _db;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task InsertAsync(PlaySessionRow row) =>
        await (await DbAsync().ConfigureAwait(false)).InsertAsync(row).ConfigureAwait(false);

    public async Task UpdateAsync(PlaySessionRow row) =>
        await (await DbAsync().ConfigureAwait(false)).UpdateAsync(row).ConfigureAwait(false);

    public async Task<List<PlaySessionRow>> GetOpenAsync(string deviceId) =>
        await (await DbAsync().ConfigureAwait(false)).Table<PlaySessionRow>()
            .Where(r => r.DeviceId == deviceId && r.EndedAtTicks == null)
            .ToListAsync().ConfigureAwait(false);

    /// <summary>
    /// Oldest first, capped at take, so repeated calls walk the backlog in start order.
    /// </summary>
    public async Task<List<PlaySessionRow>> GetClosedAsync(string deviceId, int take) =>
        await (await DbAsync().ConfigureAwait(false)).Table<PlaySessionRow>()
            .Where(r => r.DeviceId == deviceId && r.EndedAtTicks != null)
            .OrderBy(r => r.StartedAtTicks)
            .Take(take)
            .ToListAsync().ConfigureAwait(false);

    public async Task<int> CountClosedAsync(string deviceId) =>
        await (await DbAsync().ConfigureAwait(false)).Table<PlaySessionRow>()
            .Where(r => r.DeviceId == deviceId && r.EndedAtTicks != null)
            .CountAsync().ConfigureAwait(false);

    /// <summary>
    /// Deletes row by row and returns how many ids actually matched; unknown or duplicate ids add
    /// nothing. An empty list deletes nothing and skips the vacuum.
    /// </summary>
    public async Task<int> DeleteAsync(IEnumerable<string> ids)
    {
        var db = await DbAsync().ConfigureAwait(false);
        var removed = 0;
        foreach (var id in ids)
        {
            removed += await db.DeleteAsync<PlaySessionRow>(id).ConfigureAwait(false);
        }
        if (removed > 0)
        {
            // Vacuum only after something was removed, since it rewrites the whole file.
            await db.ExecuteAsync("VACUUM").ConfigureAwait(false);
        }
        return removed;
    }

    /// <summary>Removes every history record; open (unfinished) sessions are removed too, since
    /// they would otherwise be closed and synced moments after the user cleared history.</summary>
    public async Task<int> DeleteAllAsync()
    {
        var db = await DbAsync().ConfigureAwait(false);
        // The count is taken first so an empty table returns zero without a delete or vacuum.
        var removed = await db.Table<PlaySessionRow>().CountAsync().ConfigureAwait(false);
        if (removed > 0)
        {
            await db.DeleteAllAsync<PlaySessionRow>().ConfigureAwait(false);
            await db.ExecuteAsync("VACUUM").ConfigureAwait(false);
        }
        return removed;
    }
}
