/*
 * Tests the profile store and the play-session store through their public calls, each test working
 * in its own temporary folder that Dispose removes. Profiles are linked, read back by a second
 * store instance to prove they live on disk, and deleted, with the current pointer file and each
 * profile's folder checked directly on disk. Session rows are inserted, closed by an update,
 * reread from the same database file, listed, counted and deleted. Rows with an end time come back
 * as closed and rows without one as open.
 */
using Alratra.Hub.Core.Play;
using Alratra.Hub.Core.Profiles;

namespace Alratra.Hub.Tests;

public class ProfileAndPlaySessionTests : IDisposable
{
    /// <summary>
    /// Indexing gives a path under one temporary folder; it does not create that path, so each test
    /// makes the files and folders it needs.
    /// </summary>
    private readonly TempDir _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Each call makes a new random account id, so two calls give two different profile folders.
    /// The account name stays "neo" and only the display name varies.
    /// </summary>
    private static PlayerProfile Profile(string displayName = "Neo") =>
        new(Guid.NewGuid(), "neo", displayName, "neo@example.com", "https://store.example.com",
            new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.FromHours(2)));

    [Fact]
    public void A_linked_profile_is_read_back_by_a_fresh_store()
    {
        var root = _temp["profiles"];
        // A blank display name: the check further down expects Name to fall back to the account
        // name "neo".
        var profile = Profile(displayName: " ");

        // Link returns null on success. Writing with one instance and loading with another shows
        // that the profile is read from disk, not kept in memory.
        Assert.Null(new ProfileStore(root).Link(profile));

        var store = new ProfileStore(root);
        Assert.True(store.TryLoad());
        Assert.Equal(profile, store.Current);
        Assert.Equal("neo", store.Current!.Name);
        // The folder name is the account id in "N" format, 32 hex digits with no hyphens, directly
        // under the root.
        Assert.Equal(Path.Combine(root, profile.AccountId.ToString("N")), store.CurrentFolder);
        Assert.True(File.Exists(Path.Combine(store.CurrentFolder!, "profile.json")));
    }

    /// <summary>
    /// null writes no pointer file at all, "missing-folder" points at a folder that does not exist,
    /// and "corrupt" points at a folder whose profile.json is not valid JSON.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("missing-folder")]
    [InlineData("corrupt")]
    public void TryLoad_is_false_without_a_readable_current_profile(string? pointer)
    {
        var root = _temp["profiles"];
        Directory.CreateDirectory(Path.Combine(root, "corrupt"));
        File.WriteAllText(Path.Combine(root, "corrupt", "profile.json"), "{ not json");
        if (pointer is not null) File.WriteAllText(Path.Combine(root, "current"), pointer + "\n");

        var store = new ProfileStore(root);

        // Every case must leave Current and CurrentFolder both null, with nothing half-loaded.
        Assert.False(store.TryLoad());
        Assert.Null(store.Current);
        Assert.Null(store.CurrentFolder);
    }

    [Fact]
    public void Link_returns_an_error_when_the_profile_cannot_be_written()
    {
        var root = _temp["not-a-folder"];
        // A file sits at the root path, so the profile folder cannot be created under it. Link
        // reports this as a message instead of throwing, and Current stays unset.
        File.WriteAllText(root, "file in the way");
        var store = new ProfileStore(root);

        Assert.StartsWith("Could not save the profile", store.Link(Profile()));
        Assert.Null(store.Current);
    }

    [Fact]
    public void DeleteAll_removes_every_profile_folder_and_the_current_pointer()
    {
        var root = _temp["profiles"];
        var store = new ProfileStore(root);
        store.Link(Profile());
        // Saved data for a game inside the first profile, so DeleteAll has to remove folders that
        // are not empty.
        Directory.CreateDirectory(Path.Combine(store.CurrentFolder!, "dev.x.game"));
        store.Link(Profile("Other"));

        // Both profiles plus the pointer go, and 0 comes back. A root that was never created also
        // gives 0.
        Assert.Equal(0, store.DeleteAll());

        Assert.Null(store.Current);
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
        Assert.False(new ProfileStore(root).TryLoad());
        Assert.Equal(0, new ProfileStore(_temp["never-made"]).DeleteAll());
    }

    /// <summary>
    /// ended left null makes an open session.
    /// </summary>
    private static PlaySessionRow Session(string id, string device, long started, long? ended = null) => new()
    {
        Id = id, DeviceId = device, PackageId = "dev.x.game", Name = "Game", Version = "1.0.0",
        StartedAtTicks = started, EndedAtTicks = ended,
    };

    [Fact]
    public async Task Sessions_move_from_open_to_closed_and_persist_in_the_file()
    {
        var path = _temp["db/sessions.db"]; // the folder does not exist yet
        // The store has to create the missing folder itself when the first row is inserted.
        var store = new PlaySessionStore(path);
        var open = Session("a", "dev1", 100);
        await store.InsertAsync(open);
        await store.InsertAsync(Session("b", "dev1", 200));
        await store.InsertAsync(Session("c", "dev2", 50));

        // Order() keeps the check independent of the order in which rows come back. The dev2 row
        // is left out because it belongs to another device.
        Assert.Equal(["a", "b"], (await store.GetOpenAsync("dev1")).Select(r => r.Id).Order());
        Assert.Empty(await store.GetClosedAsync("dev1", 10));

        // A session is closed by setting the end time on the same row object and saving it with
        // UpdateAsync. Incomplete is saved with it.
        open.EndedAtTicks = 900;
        open.Incomplete = true;
        await store.UpdateAsync(open);

        // A second instance over the same path shows that the update reached the file.
        var reopened = new PlaySessionStore(path);
        var closed = Assert.Single(await reopened.GetClosedAsync("dev1", 10));
        Assert.Equal(("a", 900L, true, false), (closed.Id, closed.EndedAtTicks!.Value, closed.Incomplete, closed.IsOpen));
        // EndedAt reads the stored ticks as a UTC time: 900 ticks is 900 × 100 ns after midnight
        // of year 1.
        Assert.Equal(new DateTimeOffset(900, TimeSpan.Zero), closed.EndedAt);
        Assert.Equal(["b"], (await reopened.GetOpenAsync("dev1")).Select(r => r.Id));
        Assert.Equal(1, await reopened.CountClosedAsync("dev1"));
        Assert.Equal(0, await reopened.CountClosedAsync("dev2"));
    }

    [Fact]
    public async Task Closed_sessions_come_oldest_first_capped_at_take()
    {
        var store = new PlaySessionStore(_temp["sessions.db"]);
        // Inserted out of start order, each closed 10 ticks after it started.
        foreach (var (id, start) in new[] { ("late", 300L), ("early", 100L), ("middle", 200L) })
            await store.InsertAsync(Session(id, "dev1", start, start + 10));

        // Take 2 of 3, ordered by start time 100, 200, 300: early and middle come back and late is
        // cut off.
        Assert.Equal(["early", "middle"], (await store.GetClosedAsync("dev1", 2)).Select(r => r.Id));
    }

    [Fact]
    public async Task DeleteAsync_counts_matched_ids_and_DeleteAllAsync_clears_open_and_closed_rows()
    {
        var store = new PlaySessionStore(_temp["sessions.db"]);
        await store.InsertAsync(Session("a", "dev1", 1, 2));
        await store.InsertAsync(Session("b", "dev1", 3, 4));
        await store.InsertAsync(Session("c", "dev1", 5));
        await store.InsertAsync(Session("d", "dev2", 6));

        Assert.Equal(0, await store.DeleteAsync([]));
        // The unknown id matches nothing and the repeated "a" only counts once, so the result is
        // the number of rows actually removed, which is 1.
        Assert.Equal(1, await store.DeleteAsync(["a", "unknown", "a"]));
        Assert.Equal(["b"], (await store.GetClosedAsync("dev1", 10)).Select(r => r.Id));

        // b (closed) and c (open) on dev1 remain, plus d (open) on dev2. DeleteAllAsync clears
        // every device and returns 3, and a second call finds nothing.
        Assert.Equal(3, await store.DeleteAllAsync());
        Assert.Empty(await store.GetOpenAsync("dev1"));
        Assert.Equal(0, await store.CountClosedAsync("dev1"));
        Assert.Equal(0, await store.DeleteAllAsync());
    }
}
