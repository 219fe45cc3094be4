// Stand-in for the Alratra marketplace server (not the real service): the HTTP surface MarketplaceClient calls,
// plus a few portal calls (queue a device command, see devices and their commands) that the real web portal offers.
using System.IO.Compression;
using Alratra.Contracts.Api;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace Alratra.Marketplace;

/// <summary>Body of <c>POST /portal/devices/{deviceId}/commands</c>; Kind is one of <see cref="DeviceCommandKinds"/>.</summary>
public sealed record QueueCommandRequest(string Kind, string PackageId);

public static class MarketplaceServer
{
    /// <summary>
    /// Builds the server. Options (command line, as <c>--name value</c>):
    /// <c>--urls</c> (default http://127.0.0.1:5080), <c>--access-token-seconds</c> (default 300),
    /// <c>--developers alice,bob</c> (user names or e-mails allowed to publish), <c>--seed-folder</c>
    /// (zips listed at start as published titles of the "seed" developer), <c>--package-folder</c>
    /// (where zips and media are kept; default a temporary folder removed at shutdown).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        if (string.IsNullOrWhiteSpace(config["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 1L << 30);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 1L << 30);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.TypeInfoResolverChain.Insert(0, StoreJsonContext.Default));

        var temporaryFolder = string.IsNullOrWhiteSpace(config["package-folder"]);
        var options = new MarketplaceOptions(
            TimeSpan.FromSeconds(config.GetValue("access-token-seconds", 300)),
            TimeSpan.FromDays(30),
            (config["developers"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase),
            temporaryFolder ? Path.Combine(Path.GetTempPath(), "alratra-marketplace-" + Guid.NewGuid().ToString("N")) : Path.GetFullPath(config["package-folder"]!));
        var state = new MarketplaceState(options);
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        if (temporaryFolder)
            app.Lifetime.ApplicationStopped.Register(() => { try { Directory.Delete(options.PackageFolder, true); } catch (IOException) { } });
        if (config["seed-folder"] is { Length: > 0 } seed)
            foreach (var note in state.Seed(seed))
                app.Logger.LogInformation("Seed folder: {Note}", note);
        app.Logger.LogInformation("Marketplace stand-in: packages in {Folder}; developers: {Developers}; access tokens last {Seconds}s",
            options.PackageFolder, string.Join(",", options.Developers), options.AccessTokenLifetime.TotalSeconds);

        // Every refusal is a StoreProblem, answered as an ApiError.
        app.Use(async (ctx, next) =>
        {
            try { await next(ctx); }
            catch (StoreProblem p) when (!ctx.Response.HasStarted)
            {
                ctx.Response.Clear();
                ctx.Response.StatusCode = p.Status;
                if (p.Status == StatusCodes.Status401Unauthorized)
                    ctx.Response.Headers.WWWAuthenticate = "Bearer";
                await ctx.Response.WriteAsJsonAsync(new ApiError(p.Message, p.Details), StoreJsonContext.Default.ApiError);
            }
        });

        app.MapGet("/", () => "Alratra marketplace stand-in. API under /api/v1, portal under /portal.");
        MapApi(app.MapGroup(ApiRoutes.Prefix));
        MapPortal(app.MapGroup("/portal"));
        return app;
    }

    private static string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}{r.PathBase}";

    private static Account Caller(this MarketplaceState s, HttpRequest r) => s.Authenticate(r.Headers.Authorization);

    private static void MapApi(RouteGroupBuilder api)
    {
        // accounts
        api.MapPost("/auth/register", (RegisterRequest r, MarketplaceState s) => Results.Created("/api/v1/me", s.Register(r)));
        api.MapGet("/auth/username-available", (string? userName, MarketplaceState s) => s.CheckUserName(userName));
        api.MapPost("/auth/login", (LoginRequest r, MarketplaceState s) => s.Login(r));
        api.MapPost("/auth/refresh", (RefreshRequest r, MarketplaceState s) => s.Refresh(r.RefreshToken));
        api.MapPost("/auth/logout", (LogoutRequest r, MarketplaceState s) => { s.Logout(r.RefreshToken); return Results.NoContent(); });
        api.MapGet("/me", (HttpRequest req, MarketplaceState s) => s.Caller(req).ToDto());

        // catalogue
        api.MapGet("/games", (HttpRequest req, MarketplaceState s, int? page, int? pageSize, string? sort, string? query, string? category)
            => s.ListGames(BaseUrl(req), query, category, sort, page ?? 1, pageSize ?? 50));
        api.MapGet("/games/{id}", (string id, HttpRequest req, MarketplaceState s)
            => s.GetGame(BaseUrl(req), id) ?? throw new StoreProblem(404, "No such title."));
        api.MapPost("/library/check-updates", (CheckUpdatesRequest r, HttpRequest req, MarketplaceState s) => s.CheckUpdates(BaseUrl(req), r));
        api.MapGet("/games/{id}/versions/{version}/package", (string id, string version, HttpContext ctx, MarketplaceState s) =>
        {
            var (path, sha256) = s.Download(s.Caller(ctx.Request), id, version);
            ctx.Response.Headers["X-Package-Sha256"] = sha256;
            return Results.File(path, "application/zip", $"{id}-{version}.zip");
        });
        api.MapGet("/games/{id}/versions/{version}/icon", (string id, string version, MarketplaceState s) => Asset(s.Asset(id, version, cover: false)));
        api.MapGet("/games/{id}/versions/{version}/cover", (string id, string version, MarketplaceState s) => Asset(s.Asset(id, version, cover: true)));
        api.MapGet("/games/{id}/versions/{version}/media/{file}", (string id, string version, string file, MarketplaceState s)
            => s.MediaFile(id, version, file) is { } path
                ? Results.File(path, ContentType(path), enableRangeProcessing: true)
                : throw new StoreProblem(404, "No such media file."));

        // publishing
        api.MapPost("/developer/packages", async (HttpRequest req, MarketplaceState s, MarketplaceOptions o) =>
        {
            var developer = s.AuthenticateDeveloper(req.Headers.Authorization);
            var form = req.HasFormContentType ? await req.ReadFormAsync() : throw new StoreProblem(400, "Send the package as multipart/form-data.");
            var package = form.Files.GetFile("package") ?? throw new StoreProblem(400, "The form has no 'package' file.");
            var temp = Path.Combine(o.PackageFolder, "incoming", Guid.NewGuid().ToString("N") + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
            try
            {
                await using (var output = File.Create(temp))
                    await package.CopyToAsync(output);
                var submit = !bool.TryParse(form["submit"], out var flag) || flag;   // absent means submitted
                return s.Publish(developer, temp, submit, form["releaseNotes"]);
            }
            finally { File.Delete(temp); }
        });
        api.MapPut("/developer/packages/{id}/versions/{version}/media", async (string id, string version, HttpRequest req, MarketplaceState s) =>
        {
            var developer = s.AuthenticateDeveloper(req.Headers.Authorization);
            var form = req.HasFormContentType ? await req.ReadFormAsync() : throw new StoreProblem(400, "Send the media as multipart/form-data.");
            return await s.AddMediaAsync(developer, id, version, form.Files.GetFiles("files"));
        });

        // devices
        api.MapPost("/devices/heartbeat", (DeviceHeartbeatRequest r, HttpRequest req, MarketplaceState s) => s.Heartbeat(s.Caller(req), r));
        api.MapPost("/devices/{id}/commands/{commandId:long}/result",
            (string id, long commandId, DeviceCommandResultRequest r, HttpRequest req, MarketplaceState s) =>
            {
                s.SettleCommand(s.Caller(req), id, commandId, r);
                return Results.NoContent();
            });
        api.MapPost("/devices/{id}/sessions", (string id, PlaySessionBatchRequest r, HttpRequest req, MarketplaceState s)
            => s.StoreSessions(s.Caller(req), id, r));
    }

    /// <summary>What the real marketplace's web portal does that runs need; open on loopback, no sign-in.</summary>
    private static void MapPortal(RouteGroupBuilder portal)
    {
        portal.MapGet("/devices", (MarketplaceState s) => s.Devices());
        portal.MapPost("/devices/{id}/commands", (string id, QueueCommandRequest r, MarketplaceState s) => s.QueueCommand(id, r.Kind, r.PackageId));
        portal.MapGet("/devices/{id}/commands", (string id, MarketplaceState s) => s.Commands(id));
    }

    private static IResult Asset((string ZipPath, string Entry)? asset)
    {
        if (asset is not { } a) throw new StoreProblem(404, "This version has no such image.");
        using var zip = ZipFile.OpenRead(a.ZipPath);
        using var stream = zip.GetEntry(a.Entry)!.Open();
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return Results.Bytes(bytes.ToArray(), ContentType(a.Entry));
    }

    private static string ContentType(string path)
        => new FileExtensionContentTypeProvider().TryGetContentType(path, out var type) ? type : "application/octet-stream";
}
