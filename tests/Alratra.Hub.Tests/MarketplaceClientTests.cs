/*
 * Tests of the marketplace client against a marketplace server running in the test process on a
 * loopback port, with one seeded package. MarketplaceFixture writes a seed zip, starts the server
 * in InitializeAsync and tears it down in DisposeAsync. Every client it hands out shares one
 * HttpClient. Each client gets its own StoreSession over an ITokenStore, and MemoryTokenStore lets
 * two clients share one saved session. The tests cover sign-up and sign-in, token refresh and a
 * revoked refresh, the catalogue, a hash-checked install, and downloads from a host other than the
 * marketplace.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Store;
using Alratra.Marketplace;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alratra.Hub.Tests;

/// <summary>The marketplace stand-in, in-process on a free loopback port: one seeded title, access tokens lasting one second.</summary>
public sealed class MarketplaceFixture : IAsyncLifetime
{
    /// <summary>
    /// Holds the seed folder and the server's package folder; it is deleted only after the server
    /// has stopped.
    /// </summary>
    private readonly TempDir _temp = new();
    /// <summary>
    /// Assigned only in InitializeAsync, so Url and State work only after it has run.
    /// </summary>
    private WebApplication _app = null!;

    /// <summary>
    /// The server is started with port 0, so the operating system picks the port; after StartAsync,
    /// Urls holds the bound address with that port.
    /// </summary>
    public string Url => _app.Urls.First();
    /// <summary>
    /// An eight-hex-digit suffix keeps each fixture's developer name distinct; it is passed to the
    /// server through --developers.
    /// </summary>
    public string Developer { get; } = "dev" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Read from the server's own services, so tests can register accounts directly without going
    /// through the client.
    /// </summary>
    public MarketplaceState State => _app.Services.GetRequiredService<MarketplaceState>();

    /// <summary>A client of this server, signed out, keeping its session in the given store (or its own).</summary>
    public MarketplaceClient Client(ITokenStore? store = null)
        => new(Http, new StoreSession(store ?? new MemoryTokenStore(), Url), NullLogger<MarketplaceClient>.Instance);

    /// <summary>
    /// "u" plus 12 hex digits gives 13 characters, new on each call, because all tests in a class
    /// share one server and its accounts.
    /// </summary>
    public static string NewName() => "u" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>A client signed in as a new account named <paramref name="name"/> (a fresh name by default).</summary>
    public async Task<MarketplaceClient> SignedInClientAsync(string? name = null, ITokenStore? store = null)
    {
        var client = Client(store);
        name ??= NewName();
        // Every account made here has the password "secret1" and an email built from the name,
        // e.g. "uab12…@test.local".
        await client.SignUpAsync(name, name + "@test.local", "secret1", "test box");
        return client;
    }
    /// <summary>
    /// One HttpClient for every client this fixture creates; it is disposed after the server has
    /// stopped.
    /// </summary>
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        // ZipFile.Open cannot create the archive in a folder that does not exist yet.
        Directory.CreateDirectory(_temp["seed"]);
        using (var zip = ZipFile.Open(_temp["seed/pong.zip"], ZipArchiveMode.Create))
        {
            // The manifest names an icon and a cover that the zip does not contain, and requires a
            // keyboard.
            var manifest = new { id = "dev.test.pong", name = "Pong", version = "1.0.0", entry = "index.html",
                icon = "icon.png", cover = "cover.jpg", requirements = new { required = new[] { "keyboard" } } };
            // Both entries sit under a "pong/" wrapping folder. In Create mode only one entry may
            // be open for writing, so each writer is disposed before the next CreateEntry.
            foreach (var (path, text) in new[] { ("pong/manifest.json", JsonSerializer.Serialize(manifest)), ("pong/index.html", "<html>pong</html>") })
                using (var writer = new StreamWriter(zip.CreateEntry(path).Open()))
                    writer.Write(text);
        }
        // A one-second access token lets the refresh test see it expire. The seed folder supplies
        // the catalogue, and the package folder is where the server keeps packages.
        _app = MarketplaceServer.Build(["--urls", "http://127.0.0.1:0", "--access-token-seconds", "1", "--developers", Developer,
            "--seed-folder", _temp["seed"], "--package-folder", _temp["store"]]);
        // The port is bound here, so Url can be read only after this await.
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The server stops first, then the HttpClient is disposed, then the folder the server used
        // is deleted.
        await _app.DisposeAsync();
        Http.Dispose();
        _temp.Dispose();
    }
}

/// <summary>
/// Keeps the last saved session JSON in memory; giving one instance to two clients makes them load
/// and clear the same session.
/// </summary>
internal sealed class MemoryTokenStore : ITokenStore
{
    private string? _json;
    public Task<string?> LoadAsync() => Task.FromResult(_json);
    public Task SaveAsync(string json) { _json = json; return Task.CompletedTask; }
    public Task ClearAsync() { _json = null; return Task.CompletedTask; }
}

/// <summary>
/// xUnit creates one fixture, and so one server, for the whole class, but a new instance of this
/// class for each test, so each test gets its own TempDir.
/// </summary>
public class MarketplaceClientTests(MarketplaceFixture server) : IClassFixture<MarketplaceFixture>, IDisposable
{
    private readonly TempDir _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task Sign_up_then_sign_in_by_email_and_refusals()
    {
        var name = MarketplaceFixture.NewName();
        var client = server.Client();
        var user = await client.SignUpAsync(name, name + "@test.local", "secret1", "test box");

        Assert.Equal(name, user!.UserName);
        Assert.True(client.Session.IsSignedIn);
        // A second, unrelated client signs in by email from another device label and gets the same
        // account Id.
        Assert.Equal(user.Id, (await server.Client().SignInAsync(name + "@test.local", "secret1", "other box"))!.Id);
        Assert.False((await client.CheckUserNameAsync(name)).IsAvailable);

        // A wrong password gives 401, carried as the Status of a MarketplaceException.
        var wrong = await Assert.ThrowsAsync<MarketplaceException>(() => server.Client().SignInAsync(name, "wrong1", "box"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);
        // The email differs by its "x" prefix, so only the user name collides, and the server
        // answers 409.
        var taken = await Assert.ThrowsAsync<MarketplaceException>(() => server.Client().RegisterAsync(name, "x" + name + "@test.local", "secret1"));
        Assert.Equal(HttpStatusCode.Conflict, taken.Status);
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed()
    {
        var client = await server.SignedInClientAsync();
        // Both tokens are captured before the access token's one-second lifetime runs out.
        var (access, refresh) = (client.Session.AccessToken, client.Session.RefreshToken);
        // 1.5 seconds is past the one-second lifetime set by the fixture, so the next call must
        // refresh first.
        await Task.Delay(TimeSpan.FromSeconds(1.5));

        Assert.NotNull(await client.GetMeAsync());
        // The call succeeded, and the refresh replaced the access token and the refresh token as
        // well.
        Assert.NotEqual(access, client.Session.AccessToken);
        Assert.NotEqual(refresh, client.Session.RefreshToken);
    }

    [Fact]
    public async Task A_rejected_refresh_signs_out()
    {
        var store = new MemoryTokenStore();
        var client = await server.SignedInClientAsync(store: store);
        // A second client on the same store; LoadAsync gives it the tokens the first client saved.
        var sameSession = server.Client(store);
        await sameSession.Session.LoadAsync();
        await sameSession.SignOutAsync();   // revokes the shared refresh token on the marketplace

        // The first client still holds the tokens in memory; once the refresh is refused,
        // GetMeAsync returns null instead of throwing, and the session is signed out.
        Assert.Null(await client.GetMeAsync());
        Assert.False(client.Session.IsSignedIn);
    }

    [Fact]
    public async Task Catalogue_page_and_detail()
    {
        // The single seeded package matches "pong", and the page's total agrees.
        var page = await server.Client().GetGamesAsync(query: "pong", sort: "name", pageSize: 10);
        var pong = Assert.Single(page.Items);
        Assert.Equal(("dev.test.pong", "1.0.0", 1), (pong.PackageId, pong.Version, page.Total));

        var detail = await server.Client().GetGameAsync("dev.test.pong");
        Assert.Equal("Pong", detail!.Name);
        Assert.Equal("1.0.0", detail.Latest.Version);
        // An unknown id gives null rather than an exception.
        Assert.Null(await server.Client().GetGameAsync("dev.test.missing"));
    }

    [Fact]
    public async Task Installs_the_latest_version_after_checking_its_hash()
    {
        // Installs go under the "games" folder, and downloads go through the "cache" folder.
        var installer = new StoreInstaller(await server.SignedInClientAsync(), new GamePackageInstaller(_temp["games"]), _temp["cache"],
            NullLogger<StoreInstaller>.Instance);

        var game = await installer.InstallLatestAsync("dev.test.pong");

        Assert.Equal(("dev.test.pong", "1.0.0"), (game.Id, game.Version));
        // The seed zip held index.html under "pong/", but it is found at the install root, so the
        // wrapping folder was stripped.
        Assert.Equal("<html>pong</html>", File.ReadAllText(Path.Combine(game.InstallPath, "index.html")));
    }

    [Fact]
    public async Task A_download_that_does_not_match_the_advertised_hash_is_refused()
    {
        var client = await server.SignedInClientAsync();
        var detail = await client.GetGameAsync("dev.test.pong");
        var target = _temp["pong.zip"];

        await Assert.ThrowsAsync<MarketplaceException>(
            () => client.DownloadPackageAsync(detail!.Latest.DownloadUrl, new string('0', 64), target));
        // The refused download leaves no file at the target path.
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task A_download_link_on_another_host_is_fetched_without_the_marketplace_token()
    {
        // Requests for any other host reach the loopback server through a real HttpClientHandler.
        var mirror = new MirrorHandler { InnerHandler = new HttpClientHandler() };
        // Reuses a signed-in session, so the client has an access token it could attach.
        var client = new MarketplaceClient(new HttpClient(mirror), (await server.SignedInClientAsync()).Session,
            NullLogger<MarketplaceClient>.Instance);

        // No expected hash is given, and the mirror's three-byte reply is accepted without an
        // exception.
        await client.DownloadPackageAsync("http://mirror.test/pong.zip", null, _temp["mirror.zip"]);

        // Exactly one request went to mirror.test, and it carried no Authorization header.
        Assert.Null(Assert.Single(mirror.Seen, seen => seen.Host == "mirror.test").Authorization);
    }

    /// <summary>Answers for mirror.test itself and passes every other request on, noting what each carried.</summary>
    private sealed class MirrorHandler : DelegatingHandler
    {
        /// <summary>
        /// The host and Authorization header text of each request, in the order they were sent.
        /// </summary>
        public List<(string Host, string? Authorization)> Seen { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Recorded before the branch, so requests passed on to the marketplace are logged too.
            Seen.Add((request.RequestUri!.Host, request.Headers.Authorization?.ToString()));
            // mirror.test gets a fixed three-byte body and never reaches the network.
            return request.RequestUri.Host == "mirror.test"
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) })
                : base.SendAsync(request, ct);
        }
    }
}
