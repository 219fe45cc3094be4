/*
 * Tests DevGamePublisher against the shared marketplace fixture. DevelopmentGame writes a
 * manifest.json and placeholder entry, icon and cover files into a temp folder, then wraps the
 * folder as an InstalledGame marked IsDevelopment. Each test publishes such a folder with a client
 * signed in as a given account and checks what the server answers.
 */
using System.Net;
using System.Text.Json;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Store;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alratra.Hub.Tests;

public class DevGamePublisherTests(MarketplaceFixture server) : IClassFixture<MarketplaceFixture>, IDisposable
{
    private readonly TempDir _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>A development folder holding a game whose manifest carries the given categories.</summary>
    private InstalledGame DevelopmentGame(string id, params string[] categories)
    {
        var folder = _temp[id];
        Directory.CreateDirectory(folder);
        var manifest = new
        {
            id, name = "Dev game", version = "1.0.0", entry = "index.html", icon = "icon.png", cover = "cover.jpg",
            requirements = new { required = new[] { "controller" } }, categories,
        };
        File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonSerializer.Serialize(manifest));
        foreach (var file in new[] { "index.html", "icon.png", "cover.jpg" })
            File.WriteAllText(Path.Combine(folder, file), file);
        // The in-memory GameManifest has no categories, so the categories the server checks can
        // only come from the manifest.json written to the folder.
        return new InstalledGame(new GameManifest { Id = id, Name = "Dev game", Version = "1.0.0" }, folder) { IsDevelopment = true };
    }

    private DevGamePublisher Publisher(MarketplaceClient client)
        => new(client, _temp["cache"], NullLogger<DevGamePublisher>.Instance);

    [Fact]
    public async Task A_development_folder_is_published_and_listed_and_a_broken_manifest_is_refused()
    {
        var publisher = Publisher(await server.SignedInClientAsync(server.Developer));

        var result = await publisher.PublishAsync(DevelopmentGame("dev.test.racer", "racing"), submitForReview: true);

        Assert.Equal(("dev.test.racer", "1.0.0"), (result.PackageId, result.Version));
        var listed = await server.Client().GetGamesAsync(query: "Dev game");
        Assert.Contains(listed.Items, g => g.PackageId == "dev.test.racer");
        // A successful publish must leave no zip file anywhere under the cache folder.
        Assert.Empty(Directory.EnumerateFiles(_temp["cache"], "*.zip", SearchOption.AllDirectories));

        var refused = await Assert.ThrowsAsync<MarketplaceException>(
            () => publisher.PublishAsync(DevelopmentGame("dev.test.broken", "racing", "cooking"), submitForReview: true));
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Contains(refused.Details, d => d.Contains("cooking"));
    }

    [Fact]
    public async Task A_non_developer_account_is_refused()
    {
        // Signed in without the Developer account, the publish is refused with 403.
        var publisher = Publisher(await server.SignedInClientAsync());

        var refused = await Assert.ThrowsAsync<MarketplaceException>(
            () => publisher.PublishAsync(DevelopmentGame("dev.test.other", "racing"), submitForReview: true));

        Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
    }
}
