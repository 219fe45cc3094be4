/*
 * Wraps the marketplace's HTTP API in typed calls for the catalogue, update checks, account
 * sign-in and sign-out, device heartbeats and command reports, package downloads and developer
 * uploads. Most calls hand a request factory to SendAsync. SendAsync adds a bearer token for the
 * marketplace host, refreshes that token through TryRefreshAsync when it is stale or rejected, and
 * resends once. Sign-in, registration, logout and the refresh itself post straight through the
 * shared HttpClient instead. Every path or link becomes a full URI through Absolute, based on the
 * session's server URL. Each method first maps the statuses it treats specially, then
 * EnsureSuccessAsync turns any remaining failure into a MarketplaceException.
 */
using System.Net.Http.Json;

using Microsoft.Extensions.Logging;

using Alratra.Contracts.Api;

namespace Alratra.Hub.Core.Store;

/// <summary>
/// Typed client for the Alratra marketplace REST API. Gives every call one opinion about authentication:
/// an expired access token is refreshed and the call retried once, transparently; a rejected refresh
/// token ends the session.
/// </summary>
public sealed class MarketplaceClient
{
    /// <summary>
    /// Used for every request. No base address is set on it here, since Absolute builds each full
    /// URI from the session.
    /// </summary>
    private readonly HttpClient         _http;
    private readonly StoreSession       _session;
    private readonly ILogger<MarketplaceClient> _log;
    /// <summary>
    /// Count of one, so at most one refresh exchange runs at a time. TryRefreshAsync waits on it
    /// before reading the refresh token and releases it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim      _refreshLock = new(1, 1);

    /// <summary>
    /// Takes the HttpClient and session from the caller; this class never disposes either of them.
    /// </summary>
    public MarketplaceClient(HttpClient http, StoreSession session, ILogger<MarketplaceClient> logger)
    {
        _http    = http;
        _session = session;
        _log     = logger;
    }

    /// <summary>Who this client talks for — the base URL, the token pair and the signed-in user.</summary>
    public StoreSession Session => _session;

    // ---------------------------------------------------------------- catalogue

    public async Task<PagedResult<GameSummaryDto>> GetGamesAsync(string? query = null, string? category = null,
        string sort = "newest", int page = 1, int pageSize = 50, CancellationToken ct = default)
    {
        // Only sort, query and category are escaped; page and pageSize are integers and go in as
        // they are. With the defaults and no filters the query is page=1&pageSize=50&sort=newest.
        // Blank or whitespace-only filters are left out rather than sent empty.
        var url = $"/api/v1/games?page={page}&pageSize={pageSize}&sort={Uri.EscapeDataString(sort)}";
        if (!string.IsNullOrWhiteSpace(query))
            url += "&query=" + Uri.EscapeDataString(query);
        if (!string.IsNullOrWhiteSpace(category))
            url += "&category=" + Uri.EscapeDataString(category);

        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Absolute(url)), authenticated: false, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        // A null JSON body becomes an empty page echoing the requested page and size, so callers
        // never get null.
        return await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.PagedResultGameSummaryDto, ct).ConfigureAwait(false)
               ?? new PagedResult<GameSummaryDto>(Array.Empty<GameSummaryDto>(), page, pageSize, 0);
    }

    public async Task<GameDetailDto?> GetGameAsync(string packageId, CancellationToken ct = default)
    {
        using var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, Absolute("/api/v1/games/" + Uri.EscapeDataString(packageId))),
            authenticated: false, ct).ConfigureAwait(false);

        // A missing title is checked before EnsureSuccessAsync, so it returns null rather than
        // throwing; every other failure still throws.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.GameDetailDto, ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- library

    public async Task<CheckUpdatesResponse> CheckUpdatesAsync(IEnumerable<InstalledVersionDto> installed, CancellationToken ct = default)
    {
        // Sent unauthenticated, so no token is attached and no refresh is tried. The installed
        // versions are copied with ToList when the factory runs, and a null body becomes a
        // response listing no updates.
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, Absolute("/api/v1/library/check-updates"))
        {
            Content = JsonContent.Create(new CheckUpdatesRequest(installed.ToList()), StoreJsonContext.Default.CheckUpdatesRequest)
        }, authenticated: false, ct).ConfigureAwait(false);

        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.CheckUpdatesResponse, ct).ConfigureAwait(false)
               ?? new CheckUpdatesResponse(Array.Empty<UpdateInfoDto>());
    }

    // ---------------------------------------------------------------- auth

    /// <summary>Trades an email and password for a token pair. The session is stored before returning.</summary>
    public async Task<UserDto?> SignInAsync(string email, string password, string deviceName, CancellationToken ct = default)
    {
        // Posts straight through the HttpClient rather than SendAsync, so no bearer token goes
        // along and no refresh or retry applies. The email is trimmed, but the password is sent
        // exactly as typed.
        using var response = await _http.PostAsJsonAsync(Absolute("/api/v1/auth/login"),
            new LoginRequest(email.Trim(), password, deviceName), StoreJsonContext.Default.LoginRequest, ct).ConfigureAwait(false);

        // Checked before EnsureSuccessAsync so bad credentials give a fixed, friendly message
        // instead of the server's error body.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new MarketplaceException("Wrong email or password.", response.StatusCode);

        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        var tokens = await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.TokenResponse, ct).ConfigureAwait(false)
                     ?? throw new MarketplaceException("The marketplace returned no session.");
        // The token pair is applied to the session before the user is returned, so calls made
        // right after can already authenticate.
        await _session.ApplyAsync(tokens).ConfigureAwait(false);
        return tokens.User;
    }

    /// <summary>Asks the marketplace whether a username is free.</summary>
    public async Task<UserNameAvailabilityDto> CheckUserNameAsync(string userName, CancellationToken ct = default)
    {
        // Trimmed before escaping, so surrounding spaces never reach the check.
        var url = "/api/v1/auth/username-available?userName=" + Uri.EscapeDataString(userName.Trim());

        using var response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, Absolute(url)),
            authenticated: false, ct).ConfigureAwait(false);

        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        // A null body counts as "not available" with an explanatory reason, and echoes the name as
        // passed in, untrimmed.
        return await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.UserNameAvailabilityDto, ct).ConfigureAwait(false)
               ?? new UserNameAvailabilityDto(userName, false, "The marketplace gave no answer.");
    }

    /// <summary>
    /// Creates an account and returns it — which is all the marketplace offers back, so the caller
    /// signs in (or uses <see cref="SignUpAsync" />) to get a session.
    /// </summary>
    public async Task<UserDto> RegisterAsync(string userName, string email, string password,
        string? displayName = null, CancellationToken ct = default)
    {
        // Goes through the HttpClient directly, like sign-in. Email and username are trimmed, and
        // any non-success status throws through EnsureSuccessAsync with the server's message when
        // it sends one.
        using var response = await _http.PostAsJsonAsync(Absolute("/api/v1/auth/register"),
            new RegisterRequest(email.Trim(), password, displayName, userName.Trim()),
            StoreJsonContext.Default.RegisterRequest, ct).ConfigureAwait(false);

        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.UserDto, ct).ConfigureAwait(false)
               ?? throw new MarketplaceException("The marketplace returned no account.");
    }

    /// <summary>
    /// Creates an account and then signs in with it, using the username the marketplace returned.
    /// </summary>
    public async Task<UserDto?> SignUpAsync(string userName, string email, string password, string deviceName, CancellationToken ct = default)
    {
        var created = await RegisterAsync(userName, email, password, displayName: null, ct).ConfigureAwait(false);
        // Passes the returned username, or the given one when the account carries none, as the
        // first argument of SignInAsync, and reuses the password untouched. A failed registration
        // throws before any sign-in is tried.
        return await SignInAsync(created.UserName ?? userName, password, deviceName, ct).ConfigureAwait(false);
    }

    /// <summary>Ends the session on this device and revokes the refresh token on the marketplace.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // Read before the session is cleared, because the revocation request below still needs it.
        var refreshToken = _session.RefreshToken;
        // The local sign-out comes first, so this device ends up signed out even when the
        // revocation fails or is cancelled.
        await _session.SignOutAsync().ConfigureAwait(false);

        // Without a refresh token there is nothing to revoke, so no request is made.
        if (refreshToken is null)
            return;

        try
        {
            // The response status is not examined; only exceptions are caught, and they are logged
            // at debug level.
            using var response = await _http.PostAsJsonAsync(Absolute("/api/v1/auth/logout"),
                new LogoutRequest(refreshToken), StoreJsonContext.Default.LogoutRequest, ct).ConfigureAwait(false);
            // Best effort: a failed revocation still leaves the token to expire on its own.
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not revoke the refresh token; the local session is cleared anyway.");
        }
    }

    public async Task<UserDto?> GetMeAsync(CancellationToken ct = default)
    {
        // Returns null without any request when nobody is signed in.
        if (!_session.IsSignedIn)
            return null;

        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Absolute("/api/v1/me")),
            authenticated: true, ct).ConfigureAwait(false);

        // A 401 here means SendAsync already tried a refresh, which failed or was refused again.
        // The caller gets null rather than an exception.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return null;
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.UserDto, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports the device to the marketplace and returns its answer, or null when not signed in.
    /// </summary>
    public async Task<DeviceHeartbeatResponse?> HeartbeatAsync(DeviceHeartbeatRequest request, CancellationToken ct = default)
    {
        // Follows the GetMeAsync pattern: no request without a session, and a 401 that survives
        // the refresh retry yields null.
        if (!_session.IsSignedIn)
            return null;

        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, Absolute("/api/v1/devices/heartbeat"))
        {
            Content = JsonContent.Create(request, StoreJsonContext.Default.DeviceHeartbeatRequest)
        }, authenticated: true, ct).ConfigureAwait(false);

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return null;
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.DeviceHeartbeatResponse, ct).ConfigureAwait(false);
    }

    /// <summary>Reports whether a fetched command was carried out, which lets the marketplace settle it.</summary>
    public async Task ReportCommandAsync(string deviceId, long commandId, bool succeeded, string? error, CancellationToken ct = default)
    {
        // Has no signed-in guard of its own. The device id is escaped, while the long command id
        // is formatted into the path as digits.
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post,
            Absolute($"/api/v1/devices/{Uri.EscapeDataString(deviceId)}/commands/{commandId}/result"))
        {
            Content = JsonContent.Create(new DeviceCommandResultRequest(succeeded, error), StoreJsonContext.Default.DeviceCommandResultRequest)
        }, authenticated: true, ct).ConfigureAwait(false);

        // An unauthorized answer or an unknown device or command ends the call quietly; any other
        // failure throws.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.NotFound)
            return;
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>Uploads play sessions and returns the ids the marketplace accepted.</summary>
    public async Task<IReadOnlyList<string>?> PushSessionsAsync(
        string deviceId, IReadOnlyList<PlaySessionDto> sessions, CancellationToken ct = default)
    {
        // An empty batch or a missing session returns null without contacting the marketplace, as
        // does a 401 further down.
        if (!_session.IsSignedIn || sessions.Count == 0)
            return null;

        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post,
            Absolute("/api/v1/devices/" + Uri.EscapeDataString(deviceId) + "/sessions"))
        {
            Content = JsonContent.Create(new PlaySessionBatchRequest(sessions), StoreJsonContext.Default.PlaySessionBatchRequest)
        }, authenticated: true, ct).ConfigureAwait(false);

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return null;
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        var result = await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.PlaySessionBatchResponse, ct).ConfigureAwait(false);
        // A missing body yields an empty list, so null keeps meaning "not sent or not authorized".
        return result?.Accepted ?? Array.Empty<string>();
    }

    /// <summary>
    /// Downloads a package archive and verifies its SHA-256 against what the marketplace advertised.
    /// <paramref name="downloadUrl"/> may be an absolute URL or a path relative to the marketplace.
    /// </summary>
    public async Task DownloadPackageAsync(string downloadUrl, string? expectedSha256, string destinationPath,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Throws with status 401 before any request is made, matching the expired-session case
        // below, so callers can handle both the same way.
        if (!_session.IsSignedIn)
            throw new MarketplaceException("Sign in to the marketplace to install titles.", System.Net.HttpStatusCode.Unauthorized);

        // ResponseHeadersRead returns as soon as the headers arrive, so the archive streams to
        // disk instead of being buffered whole in memory first.
        using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Absolute(downloadUrl)),
            authenticated: true, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new MarketplaceException("Your marketplace session has expired. Sign in again.", response.StatusCode);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);

        // The hash advertised beforehand takes precedence; one sent with the download is used only when none was advertised.
        string? headerHash = response.Headers.TryGetValues("X-Package-Sha256", out var values)
            ? values.FirstOrDefault() : null;

        // Null when the server sends no length. In that case, and for a length of zero, only the
        // final report of 1 is made.
        var total = response.Content.Headers.ContentLength;
        // destinationPath must include a directory part; CreateDirectory does nothing when that
        // directory already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

        using var sha = System.Security.Cryptography.SHA256.Create();
        await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var output = File.Create(destinationPath))
        {
            // Copies in 128 KiB chunks. Each chunk is written and then fed to the hash, so the
            // digest covers exactly the bytes on disk.
            var buffer = new byte[128 * 1024];
            long copied = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                sha.TransformBlock(buffer, 0, read, null, 0);
                copied += read;
                // Reports the copied fraction: 3 MiB of a 12 MiB Content-Length reports 0.25.
                // Math.Min caps it at 1 when more bytes arrive than the header announced.
                if (total is > 0)
                    progress?.Report(Math.Min(1, (double)copied / total.Value));
            }
            // Closes the hash after the last chunk; sha.Hash can only be read after this call.
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        }

        var actual = Convert.ToHexStringLower(sha.Hash!);
        // Both sides are lowercase hex, so the comparison ignores the case the hash was advertised
        // in. With neither an advertised nor a header hash, expected is null and the file is kept
        // without a check.
        var expected = (string.IsNullOrEmpty(expectedSha256) ? headerHash : expectedSha256)?.ToLowerInvariant();
        if (!string.IsNullOrEmpty(expected) && actual != expected)
        {
            // A mismatching file is removed before throwing, so no corrupted archive is left at
            // the destination.
            File.Delete(destinationPath);
            throw new MarketplaceException("The downloaded package failed its integrity check. Try again.");
        }

        progress?.Report(1);
    }

    /// <summary>
    /// Uploads media files (images and videos) for a version of a title the caller has published.
    /// </summary>
    public async Task<UploadResultDto> UploadMediaAsync(string packageId, string version,
        IReadOnlyList<string> files, CancellationToken ct = default)
    {
        if (!_session.IsSignedIn)
            throw new MarketplaceException("Sign in to the marketplace to publish titles.", System.Net.HttpStatusCode.Unauthorized);

        // Picks each part's content type from the file extension, case-insensitively. Any other
        // extension, .jpg and .jpeg included, or no extension at all, falls back to image/jpeg.
        static string ContentTypeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png"        => "image/png",
            ".webp"       => "image/webp",
            ".mp4" or ".m4v" => "video/mp4",
            ".webm"       => "video/webm",
            _             => "image/jpeg"
        };

        // Opened per attempt, so the one retry after a refreshed token re-reads them from the start.
        var streams = new List<FileStream>();
        try
        {
            using var response = await SendAsync(() =>
            {
                var form = new MultipartFormDataContent();
                foreach (var path in files)
                {
                    var stream = File.OpenRead(path);
                    streams.Add(stream);

                    var content = new StreamContent(stream);
                    content.Headers.ContentType = new(ContentTypeFor(path));
                    form.Add(content, "files", Path.GetFileName(path));
                }

                var mediaUrl = $"/api/v1/developer/packages/{Uri.EscapeDataString(packageId)}/versions/{Uri.EscapeDataString(version)}/media";
                return new HttpRequestMessage(HttpMethod.Put, Absolute(mediaUrl)) { Content = form };
            }, authenticated: true, ct).ConfigureAwait(false);

            // Each rejection gets its own message before EnsureSuccessAsync. A 401 means the
            // refresh retry failed, 403 means the account lacks developer rights, and 413 means
            // the media is oversized.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new MarketplaceException("Your marketplace session has expired. Sign in again.", response.StatusCode);
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                throw new MarketplaceException("This account is not a registered developer on the marketplace.", response.StatusCode);
            if (response.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge)
                throw new MarketplaceException("The media is larger than the marketplace accepts.", response.StatusCode);
            await EnsureSuccessAsync(response, ct).ConfigureAwait(false);

            return await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.UploadResultDto, ct).ConfigureAwait(false)
                   ?? throw new MarketplaceException("The marketplace gave no answer to the media upload.");
        }
        finally
        {
            // Disposes every stream opened by any attempt, including those of a request dropped
            // for the retry, whether the upload succeeded or threw.
            foreach (var stream in streams)
                await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uploads a package archive as a new title, or a new version of one the caller has published.
    /// </summary>
    public async Task<UploadResultDto> UploadPackageAsync(string zipPath, string? releaseNotes, bool submitForReview, CancellationToken ct = default)
    {
        if (!_session.IsSignedIn)
            throw new MarketplaceException("Sign in to the marketplace to publish titles.", System.Net.HttpStatusCode.Unauthorized);

        var streams = new List<FileStream>();
        try
        {
            using var response = await SendAsync(() =>
            {
                // The archive is opened inside the factory, so a retry after a refreshed token
                // sends it again from the start.
                var stream = File.OpenRead(zipPath);
                streams.Add(stream);
                var content = new StreamContent(stream);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");

                // The submit field is always present as the literal true or false. Release notes
                // are trimmed and only added when not blank.
                var form = new MultipartFormDataContent
                {
                    { content, "package", Path.GetFileName(zipPath) },
                    { new StringContent(submitForReview ? "true" : "false"), "submit" }
                };
                if (!string.IsNullOrWhiteSpace(releaseNotes))
                    form.Add(new StringContent(releaseNotes.Trim()), "releaseNotes");

                return new HttpRequestMessage(HttpMethod.Post, Absolute("/api/v1/developer/packages"))
                {
                    Content = form
                };
            }, authenticated: true, ct).ConfigureAwait(false);

            // Uses the same status mapping as the media upload, with a package-size message for
            // 413.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new MarketplaceException("Your marketplace session has expired. Sign in again.", response.StatusCode);
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                throw new MarketplaceException("This account is not a registered developer on the marketplace.", response.StatusCode);
            if (response.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge)
                throw new MarketplaceException("The package is larger than the marketplace accepts.", response.StatusCode);

            await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.UploadResultDto, ct).ConfigureAwait(false)
                   ?? throw new MarketplaceException("The marketplace gave no answer to the upload.");
        }
        finally
        {
            // Disposes the archive stream of each attempt, so the file is released even when the
            // upload throws.
            foreach (var stream in streams)
                await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    // ---------------------------------------------------------------- plumbing

    /// <summary>Resolves an API path, or passes a full URL (download links are absolute) straight through.</summary>
    private Uri Absolute(string pathOrUrl)
        => Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var absolute) &&
           (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
            ? absolute
            : new Uri(_session.ServerUrl.TrimEnd('/') + "/" + pathOrUrl.TrimStart('/'));

    /// <summary>
    /// Defaults to ResponseContentRead, so the body is fully buffered before the response is
    /// returned; only the download asks for headers only.
    /// </summary>
    private Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> request, bool authenticated, CancellationToken ct)
        => SendAsync(request, authenticated, HttpCompletionOption.ResponseContentRead, ct);

    /// <summary>
    /// Sends a request, attaching the token and refreshing once when the marketplace says it has
    /// expired. The request is built per attempt because an <see cref="HttpRequestMessage"/> cannot be
    /// sent twice and its content cannot be replayed.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> request,
        bool authenticated, HttpCompletionOption completion, CancellationToken ct)
    {
        // A stale token is refreshed before sending, and the outcome is not checked here. If the
        // session is gone afterwards, a 401 answer is returned as it is, because the retry below
        // requires IsSignedIn.
        if (authenticated && _session.IsSignedIn && !_session.HasFreshAccessToken)
            await TryRefreshAsync(ct).ConfigureAwait(false);

        // request() builds a new message for each attempt, so at most two are built per call.
        var response = await SendOnceAsync(request(), authenticated, completion, ct).ConfigureAwait(false);

        // Only authenticated calls retry, and only once; a second 401 is returned as it comes.
        if (authenticated && response.StatusCode == System.Net.HttpStatusCode.Unauthorized && _session.IsSignedIn)
        {
            // The rejected response is disposed before the retry, since it will not be handed
            // back.
            response.Dispose();
            // When the refresh fails, the caller gets a new, bodiless 401 response. Every
            // authenticated caller here checks for 401 before EnsureSuccessAsync and turns it into
            // null, a quiet return or a sign-in message.
            if (await TryRefreshAsync(ct).ConfigureAwait(false))
                response = await SendOnceAsync(request(), authenticated, completion, ct).ConfigureAwait(false);
            else
                return new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized);
        }

        return response;
    }

    /// <summary>
    /// Compares scheme, host and port of the request, ignoring case, against the server root from
    /// Absolute("/"). The bearer header is added only on a match and only when an access token
    /// exists.
    /// </summary>
    private Task<HttpResponseMessage> SendOnceAsync(HttpRequestMessage message, bool authenticated, HttpCompletionOption completion, CancellationToken ct)
    {
        // The token goes to the marketplace alone; an absolute link on another host gets none.
        if (authenticated && _session.AccessToken is { } token
            && Uri.Compare(message.RequestUri, Absolute("/"), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
            message.Headers.Authorization = new("Bearer", token);

        return _http.SendAsync(message, completion, ct);
    }

    /// <summary>
    /// Exchanges the refresh token for a new pair. Concurrent callers wait for the one refresh in
    /// flight rather than each spending the refresh token in turn. Returns false when the session
    /// is gone for good.
    /// </summary>
    private async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        // Awaited outside the try, so a cancelled wait throws without releasing a lock it never
        // acquired.
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have refreshed while this one waited on the lock.
            if (_session.HasFreshAccessToken)
                return true;

            // Without a refresh token there is nothing to exchange, and the session is left as it
            // is.
            if (_session.RefreshToken is not { } refreshToken)
                return false;

            using var response = await _http.PostAsJsonAsync(Absolute("/api/v1/auth/refresh"),
                new RefreshRequest(refreshToken), StoreJsonContext.Default.RefreshRequest, ct).ConfigureAwait(false);

            // A refused refresh token is final: the session is signed out and false is returned,
            // unlike the other failures below, which keep it.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                _log.LogInformation("The marketplace refresh token was rejected; signing out.");
                await _session.SignOutAsync().ConfigureAwait(false);
                return false;
            }

            if (!response.IsSuccessStatusCode)
                return false;   // the server is unreachable or broken — keep the session and try again later

            // A null body keeps the old tokens and reports failure.
            var tokens = await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.TokenResponse, ct).ConfigureAwait(false);
            if (tokens is null)
                return false;

            // The new pair is applied while the lock is still held, so callers waiting on it find
            // a fresh token on their own check.
            await _session.ApplyAsync(tokens).ConfigureAwait(false);
            return true;
        }
        catch (HttpRequestException ex)
        {
            // Network failures count as a failed refresh and keep the session. Cancellation is not
            // caught here; it propagates after the finally block releases the lock.
            _log.LogWarning(ex, "Token refresh failed");
            return false;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        // Default text built from the status line: a 502 gives "The marketplace answered 502 Bad
        // Gateway." It stays when the body is not a readable JSON error.
        var message = $"The marketplace answered {(int)response.StatusCode} {response.ReasonPhrase}.";
        IReadOnlyList<string>? details = null;

        try
        {
            // Only an exact application/json media type is parsed. Details are appended after the
            // message, separated by spaces: message "Invalid." with detail "Name taken." gives
            // "Invalid. Name taken."
            if (response.Content.Headers.ContentType?.MediaType == "application/json" &&
                await response.Content.ReadFromJsonAsync(StoreJsonContext.Default.ApiError, ct).ConfigureAwait(false) is { } error)
            {
                message = error.Details is { Count: > 0 }
                    ? $"{error.Message} {string.Join(" ", error.Details)}"
                    : error.Message;
                details = error.Details;
            }
        }
        catch (Exception)
        {
            // Not every failure carries a readable body — a 502 from a proxy often does not.
        }

        // Reached for every non-success status; it carries the status code and any details for
        // callers to inspect.
        throw new MarketplaceException(message, response.StatusCode, details);
    }
}
