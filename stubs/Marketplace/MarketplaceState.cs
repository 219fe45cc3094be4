// Stand-in for the Alratra marketplace server (not the real service): what it knows, kept in memory
// (accounts, tokens, titles, devices); package zips and media files are kept in a folder.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Alratra.Contracts.Api;
using Alratra.Contracts.Packages;
using Semver;

namespace Alratra.Marketplace;

/// <summary>An error answered as an <see cref="ApiError"/> with this status.</summary>
public sealed class StoreProblem(int status, string message, IReadOnlyList<string>? details = null) : Exception(message)
{
    public int Status { get; } = status;
    public IReadOnlyList<string>? Details { get; } = details;
}

public sealed record MarketplaceOptions(
    TimeSpan AccessTokenLifetime, TimeSpan RefreshTokenLifetime, IReadOnlySet<string> Developers, string PackageFolder);

public sealed record Account(string Id, string Email, string UserName, string DisplayName, byte[] Salt, byte[] Hash, bool IsDeveloper)
{
    public UserDto ToDto() => new(Id, Email, DisplayName, IsDeveloper, IsAdmin: false, UserName);
}

/// <summary>What the portal shows of a queued device command.</summary>
public sealed record CommandView(long Id, string Kind, string PackageId, string State, string? Error,
    DateTimeOffset QueuedAt, DateTimeOffset? SettledAt);

/// <summary>What the portal shows of a device: its last heartbeat and the play sessions it pushed.</summary>
public sealed record DeviceView(string DeviceId, string Name, string UserName, string Platform, DateTimeOffset LastSeen,
    IReadOnlyList<DeviceTitleDto> Installed, RunningTitleDto? Running, IReadOnlyList<PlaySessionDto> Sessions);

public sealed class MarketplaceState
{
    private sealed record Grant(string AccountId, DateTimeOffset ExpiresAt, string DeviceName, string AccessToken);

    private sealed class TitleVersion
    {
        public required PackageManifest Manifest { get; init; }
        public required SemVersion Sem { get; init; }
        public required bool Published { get; init; }
        public required string ZipPath { get; init; }
        public required long Size { get; init; }
        public required string Sha256 { get; init; }
        public required string ReleaseNotes { get; init; }
        public required DateTimeOffset PublishedAt { get; init; }
        public string? IconEntry { get; init; }
        public string? CoverEntry { get; init; }
        public List<string> Media { get; } = [];
        public string Version => Manifest.Version;
    }

    private sealed class Title(string id, Account owner)
    {
        public string Id { get; } = id;
        public Account Owner { get; } = owner;
        public List<TitleVersion> Versions { get; } = [];
        public int DownloadCount { get; set; }
        public TitleVersion? Latest => Versions.Where(v => v.Published).MaxBy(v => v.Sem, SemVersion.PrecedenceComparer);
    }

    private sealed class Command(long id, string kind, string packageId)
    {
        public long Id { get; } = id;
        public string Kind { get; } = kind;
        public string PackageId { get; } = packageId;
        public string State { get; set; } = "pending";
        public string? Error { get; set; }
        public DateTimeOffset QueuedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? SettledAt { get; set; }
    }

    private sealed class Device(string id)
    {
        public string Id { get; } = id;
        public string? AccountId { get; set; }
        public DeviceHeartbeatRequest? Last { get; set; }
        public DateTimeOffset LastSeen { get; set; }
        public List<Command> Commands { get; } = [];
    }

    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
    };
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".webp", ".gif"];
    private static readonly string[] VideoExtensions = [".mp4", ".m4v", ".webm"];

    private readonly object _gate = new();
    private readonly MarketplaceOptions _options;
    private readonly Dictionary<string, Account> _accounts = new();                                   // by id
    private readonly Dictionary<string, Grant> _access = new(), _refresh = new();                     // by token
    private readonly Dictionary<string, Title> _titles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Device> _devices = new();
    private readonly Dictionary<string, (string DeviceId, PlaySessionDto Session)> _sessions = new();   // by session id
    private long _nextCommandId;

    public MarketplaceState(MarketplaceOptions options)
    {
        _options = options;
        Directory.CreateDirectory(options.PackageFolder);
    }

    /// <summary>Owner of the titles listed from the seed folder; it cannot sign in.</summary>
    public static readonly Account SeedDeveloper = new("seed", "seed@localhost", "seed", "seed", [], [], true);

    // ---------------------------------------------------------------- accounts

    public UserDto Register(RegisterRequest r)
    {
        var userName = r.UserName?.Trim();
        var email = r.Email?.Trim() ?? "";
        if (UserNameRules.GetError(userName) is { } nameError) throw new StoreProblem(400, nameError);
        if (!email.Contains('@')) throw new StoreProblem(400, "Enter a valid e-mail address.");
        if (r.Password is not { Length: >= 6 }) throw new StoreProblem(400, "Use at least 6 characters for the password.");

        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account(Guid.NewGuid().ToString("N"), email, userName!,
            string.IsNullOrWhiteSpace(r.DisplayName) ? userName! : r.DisplayName.Trim(), salt, Hash(r.Password, salt),
            _options.Developers.Contains(userName!) || _options.Developers.Contains(email));
        lock (_gate)
        {
            if (FindAccount(userName!) is not null) throw new StoreProblem(409, "That gamer tag is taken.");
            if (FindAccount(email) is not null) throw new StoreProblem(409, "An account with that e-mail already exists.");
            _accounts[account.Id] = account;
        }
        return account.ToDto();
    }

    public UserNameAvailabilityDto CheckUserName(string? userName)
    {
        userName = userName?.Trim() ?? "";
        if (UserNameRules.GetError(userName) is { } error) return new(userName, false, error);
        lock (_gate)
            return FindAccount(userName) is null ? new(userName, true, null) : new(userName, false, "That gamer tag is taken.");
    }

    /// <summary>Signs in by e-mail or user name.</summary>
    public TokenResponse Login(LoginRequest r)
    {
        Account? account;
        lock (_gate) account = FindAccount(r.Email?.Trim() ?? "");
        if (account is null || r.Password is null ||
            !CryptographicOperations.FixedTimeEquals(account.Hash, Hash(r.Password, account.Salt)))
            throw new StoreProblem(401, "Wrong e-mail or password.");
        lock (_gate) return Issue(account, r.DeviceName ?? "");
    }

    /// <summary>Trades a live refresh token for a new pair; the old refresh token is revoked.</summary>
    public TokenResponse Refresh(string? token)
    {
        lock (_gate)
        {
            if (token is null || !_refresh.Remove(token, out var grant) || grant.ExpiresAt <= DateTimeOffset.UtcNow ||
                !_accounts.TryGetValue(grant.AccountId, out var account))
                throw new StoreProblem(401, "The session has ended. Sign in again.");
            return Issue(account, grant.DeviceName);
        }
    }

    /// <summary>Revokes a refresh token and the access token issued with it.</summary>
    public void Logout(string? token)
    {
        lock (_gate)
            if (token is not null && _refresh.Remove(token, out var grant))
                _access.Remove(grant.AccessToken);
    }

    /// <summary>The caller named by a live bearer token, or a 401.</summary>
    public Account Authenticate(string? authorization)
    {
        const string scheme = "Bearer ";
        lock (_gate)
            if (authorization is not null && authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) &&
                _access.TryGetValue(authorization[scheme.Length..].Trim(), out var grant) &&
                grant.ExpiresAt > DateTimeOffset.UtcNow && _accounts.TryGetValue(grant.AccountId, out var account))
                return account;
        throw new StoreProblem(401, "Sign in to the marketplace first (the access token is missing, expired or revoked).");
    }

    public Account AuthenticateDeveloper(string? authorization)
    {
        var account = Authenticate(authorization);
        return account.IsDeveloper ? account : throw new StoreProblem(403, "This account is not a registered developer.");
    }

    private Account? FindAccount(string emailOrUserName) => _accounts.Values.FirstOrDefault(a =>
        string.Equals(a.Email, emailOrUserName, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(a.UserName, emailOrUserName, StringComparison.OrdinalIgnoreCase));

    private TokenResponse Issue(Account account, string deviceName)
    {
        var now = DateTimeOffset.UtcNow;
        var access = "at_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        var refresh = "rt_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var accessExpiry = now + _options.AccessTokenLifetime;
        var refreshExpiry = now + _options.RefreshTokenLifetime;
        _access[access] = new Grant(account.Id, accessExpiry, deviceName, access);
        _refresh[refresh] = new Grant(account.Id, refreshExpiry, deviceName, access);
        return new TokenResponse(access, accessExpiry, refresh, refreshExpiry, account.ToDto());
    }

    private static byte[] Hash(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    // ---------------------------------------------------------------- catalogue

    public PagedResult<GameSummaryDto> ListGames(string baseUrl, string? query, string? category, string? sort, int page, int pageSize)
    {
        page = Math.Max(page, 1);
        pageSize = Math.Clamp(pageSize, 1, 100);
        lock (_gate)
        {
            var listed = _titles.Values.Where(t => t.Latest is not null).Select(t => (Title: t, Latest: t.Latest!));
            if (!string.IsNullOrWhiteSpace(query))
                listed = listed.Where(x => new[] { x.Title.Id, x.Latest.Manifest.Name, x.Latest.Manifest.Description, DeveloperName(x.Title, x.Latest) }
                    .Any(s => s?.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) == true));
            if (!string.IsNullOrWhiteSpace(category))
                listed = listed.Where(x => (x.Latest.Manifest.Categories ?? []).Contains(category.Trim(), StringComparer.OrdinalIgnoreCase));
            listed = sort?.ToLowerInvariant() switch
            {
                "name" => listed.OrderBy(x => x.Latest.Manifest.Name, StringComparer.OrdinalIgnoreCase),
                "popular" => listed.OrderByDescending(x => x.Title.DownloadCount).ThenBy(x => x.Latest.Manifest.Name, StringComparer.OrdinalIgnoreCase),
                _ => listed.OrderByDescending(x => x.Latest.PublishedAt),
            };
            var all = listed.ToList();
            var items = all.Skip((page - 1) * pageSize).Take(pageSize).Select(x => Summary(baseUrl, x.Title, x.Latest)).ToList();
            return new PagedResult<GameSummaryDto>(items, page, pageSize, all.Count);
        }
    }

    public GameDetailDto? GetGame(string baseUrl, string id)
    {
        lock (_gate)
        {
            if (!_titles.TryGetValue(id, out var title) || title.Latest is not { } latest) return null;
            var m = latest.Manifest;
            var published = title.Versions.Where(v => v.Published).OrderByDescending(v => v.Sem, SemVersion.PrecedenceComparer).ToList();
            var media = published.FirstOrDefault(v => v.Media.Count > 0) is { } withMedia
                ? withMedia.Media.Select(f => (File: f, Url: $"{VersionUrl(baseUrl, title, withMedia)}/media/{Uri.EscapeDataString(f)}")).ToList()
                : [];
            bool IsVideo(string file) => VideoExtensions.Contains(Path.GetExtension(file).ToLowerInvariant());
            return new GameDetailDto(title.Id, m.Name, m.Description ?? "", DeveloperName(title, latest), m.Developer?.Website,
                IconUrl(baseUrl, title, latest), CoverUrl(baseUrl, title, latest),
                media.Where(x => !IsVideo(x.File)).Select(x => x.Url).ToArray(),
                m.Categories ?? [], m.Requirements?.Required ?? [], m.Requirements?.Optional ?? [],
                m.Players?.Min ?? 1, m.Players?.Max ?? 1, m.Orientation ?? "any", m.AgeRating ?? "everyone",
                m.Languages ?? [], m.Camera?.Mode ?? "none", title.DownloadCount,
                VersionDto(baseUrl, title, latest), published.Select(v => VersionDto(baseUrl, title, v)).ToList(),
                IntroVideoUrl: null, VideoUrls: media.Where(x => IsVideo(x.File)).Select(x => x.Url).ToArray());
        }
    }

    public CheckUpdatesResponse CheckUpdates(string baseUrl, CheckUpdatesRequest r)
    {
        var results = new List<UpdateInfoDto>();
        lock (_gate)
            foreach (var installed in r.Installed ?? [])
            {
                if (installed?.PackageId is null || !_titles.TryGetValue(installed.PackageId, out var title) || title.Latest is not { } latest)
                    continue;
                var newer = SemVersion.TryParse(installed.Version, SemVersionStyles.Any, out var local)
                    ? latest.Sem.ComparePrecedenceTo(local) > 0
                    : latest.Version != installed.Version;
                results.Add(new UpdateInfoDto(title.Id, latest.Version, newer, IsAvailable: true, latest.Size,
                    VersionUrl(baseUrl, title, latest) + "/package"));
            }
        return new CheckUpdatesResponse(results);
    }

    /// <summary>The zip of a version for a signed-in caller: any published one, or the owner's draft. Counts the download.</summary>
    public (string Path, string Sha256) Download(Account caller, string id, string version)
    {
        lock (_gate)
        {
            var (title, v) = FindVersion(id, version);
            if (!v.Published && title.Owner.Id != caller.Id) throw new StoreProblem(404, "No such version.");
            title.DownloadCount++;
            return (v.ZipPath, v.Sha256);
        }
    }

    /// <summary>The zip and the entry inside it of a version's icon or cover.</summary>
    public (string ZipPath, string Entry)? Asset(string id, string version, bool cover)
    {
        lock (_gate)
        {
            var (_, v) = FindVersion(id, version);
            return (cover ? v.CoverEntry : v.IconEntry) is { } entry ? (v.ZipPath, entry) : null;
        }
    }

    public string? MediaFile(string id, string version, string file)
    {
        lock (_gate)
        {
            var (title, v) = FindVersion(id, version);
            return v.Media.Contains(file) ? Path.Combine(MediaFolder(title, v), file) : null;
        }
    }

    private (Title, TitleVersion) FindVersion(string id, string version)
        => _titles.TryGetValue(id, out var title) && title.Versions.FirstOrDefault(v => v.Version == version) is { } v
            ? (title, v)
            : throw new StoreProblem(404, "No such title or version.");

    private GameSummaryDto Summary(string baseUrl, Title t, TitleVersion v)
    {
        var m = v.Manifest;
        return new GameSummaryDto(t.Id, m.Name, m.Description ?? "", DeveloperName(t, v), v.Version,
            IconUrl(baseUrl, t, v), CoverUrl(baseUrl, t, v), m.Categories ?? [], m.Requirements?.Required ?? [],
            m.Requirements?.Optional ?? [], m.Players?.Min ?? 1, m.Players?.Max ?? 1, m.AgeRating ?? "everyone",
            v.Size, t.DownloadCount, v.PublishedAt);
    }

    private static GameVersionDto VersionDto(string baseUrl, Title t, TitleVersion v)
        => new(v.Version, v.Manifest.SdkVersion ?? "", v.Size, v.Sha256, v.ReleaseNotes, v.PublishedAt, VersionUrl(baseUrl, t, v) + "/package");

    private static string VersionUrl(string baseUrl, Title t, TitleVersion v)
        => $"{baseUrl}/api/v1/games/{Uri.EscapeDataString(t.Id)}/versions/{Uri.EscapeDataString(v.Version)}";

    private static string? IconUrl(string baseUrl, Title t, TitleVersion v) => v.IconEntry is null ? null : VersionUrl(baseUrl, t, v) + "/icon";
    private static string? CoverUrl(string baseUrl, Title t, TitleVersion v) => v.CoverEntry is null ? null : VersionUrl(baseUrl, t, v) + "/cover";

    private static string DeveloperName(Title t, TitleVersion v)
        => string.IsNullOrWhiteSpace(v.Manifest.Developer?.Name) ? t.Owner.DisplayName : v.Manifest.Developer.Name;

    // ---------------------------------------------------------------- publishing

    /// <summary>Lists every zip in a folder as a published title of <see cref="SeedDeveloper"/>; returns what happened to each.</summary>
    public IReadOnlyList<string> Seed(string folder)
    {
        var notes = new List<string>();
        foreach (var zip in Directory.EnumerateFiles(folder, "*.zip").Order())
            try
            {
                var result = Publish(SeedDeveloper, zip, submit: true, releaseNotes: null);
                notes.Add($"{Path.GetFileName(zip)}: listed {result.PackageId} {result.Version}. {string.Join(" ", result.Warnings)}");
            }
            catch (StoreProblem p) { notes.Add($"{Path.GetFileName(zip)}: skipped. {p.Message} {string.Join(" ", p.Details ?? [])}"); }
        return notes;
    }

    /// <summary>Adds the zip (copied into the package folder) as a title or a new version of one.</summary>
    public UploadResultDto Publish(Account developer, string uploadedZip, bool submit, string? releaseNotes)
    {
        PackageManifest manifest;
        Dictionary<string, string> entries;   // normalized path → entry name, with any single wrapping folder cut off
        try
        {
            using var zip = ZipFile.OpenRead(uploadedZip);
            var files = zip.Entries.Where(e => !e.FullName.EndsWith('/') && !e.FullName.EndsWith('\\'))
                .Select(e => (Path: e.FullName.Replace('\\', '/').TrimStart('/'), e.FullName)).ToList();
            var folders = files.Select(f => f.Path.IndexOf('/') is var i and >= 0 ? f.Path[..(i + 1)] : "").Distinct().ToList();
            var prefix = folders.Count == 1 ? folders[0] : "";
            entries = files.GroupBy(f => f.Path[prefix.Length..]).ToDictionary(g => g.Key, g => g.First().FullName);
            if (!entries.TryGetValue("manifest.json", out var manifestEntry))
                throw new StoreProblem(400, "The package has no manifest.json.");
            using var stream = zip.GetEntry(manifestEntry)!.Open();
            manifest = JsonSerializer.Deserialize<PackageManifest>(stream, ManifestJson)
                       ?? throw new StoreProblem(400, "manifest.json is empty.");
        }
        catch (InvalidDataException) { throw new StoreProblem(400, "The package is not a readable zip file."); }
        catch (JsonException e) { throw new StoreProblem(400, "manifest.json is not valid JSON.", [e.Message]); }

        var errors = ManifestRules.Validate(manifest);
        if (errors.Count > 0) throw new StoreProblem(400, "The package manifest is not valid.", errors);

        var warnings = new List<string>();
        string? Entry(string? path, string field)
        {
            if (path is not null && entries.TryGetValue(path.Replace('\\', '/'), out var name)) return name;
            if (path is not null) warnings.Add($"'{field}' names '{path}', which is not in the package.");
            return null;
        }
        Entry(manifest.Entry, "entry");
        var icon = Entry(manifest.Icon, "icon");
        var cover = Entry(manifest.Cover, "cover");

        using (var file = File.OpenRead(uploadedZip))
        {
            var sha = Convert.ToHexStringLower(SHA256.HashData(file));
            var sem = SemVersion.Parse(manifest.Version, SemVersionStyles.Any);
            lock (_gate)
            {
                if (!_titles.TryGetValue(manifest.Id, out var title))
                    title = new Title(manifest.Id, developer);
                else if (title.Owner.Id != developer.Id)
                    throw new StoreProblem(409, $"The package id '{manifest.Id}' belongs to another developer.");
                if (title.Versions.Any(v => v.Sem.ComparePrecedenceTo(sem) == 0))
                    throw new StoreProblem(409, $"Version {manifest.Version} of '{manifest.Id}' was already uploaded; raise the version.");

                var target = Path.Combine(_options.PackageFolder, "packages", title.Id, manifest.Version + ".zip");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(uploadedZip, target, overwrite: true);
                title.Versions.Add(new TitleVersion
                {
                    Manifest = manifest, Sem = sem, Published = submit, ZipPath = target, Size = file.Length, Sha256 = sha,
                    ReleaseNotes = releaseNotes?.Trim() ?? "", PublishedAt = DateTimeOffset.UtcNow, IconEntry = icon, CoverEntry = cover,
                });
                _titles[title.Id] = title;
            }
        }
        return new UploadResultDto(manifest.Id, manifest.Version, submit ? "published" : "draft", warnings);
    }

    /// <summary>Stores images and videos for a version of the caller's own title.</summary>
    public async Task<UploadResultDto> AddMediaAsync(Account developer, string id, string version, IReadOnlyList<IFormFile> files)
    {
        Title title;
        TitleVersion v;
        lock (_gate)
        {
            (title, v) = FindVersion(id, version);
            if (title.Owner.Id != developer.Id) throw new StoreProblem(403, "This title belongs to another developer.");
        }
        var warnings = new List<string>();
        var stored = new List<string>();
        Directory.CreateDirectory(MediaFolder(title, v));
        foreach (var file in files)
        {
            var name = Path.GetFileName(file.FileName.Replace('\\', '/'));
            var extension = Path.GetExtension(name).ToLowerInvariant();
            if (name.Length == 0 || !(ImageExtensions.Contains(extension) || VideoExtensions.Contains(extension)))
            {
                warnings.Add($"'{file.FileName}' was skipped: only images ({string.Join(" ", ImageExtensions)}) and videos ({string.Join(" ", VideoExtensions)}) are taken.");
                continue;
            }
            await using (var output = File.Create(Path.Combine(MediaFolder(title, v), name)))
                await file.CopyToAsync(output);
            stored.Add(name);
        }
        if (stored.Count == 0) throw new StoreProblem(400, "No media files were uploaded.", warnings);
        lock (_gate)
            v.Media.AddRange(stored.Where(n => !v.Media.Contains(n)).ToList());
        return new UploadResultDto(title.Id, v.Version, v.Published ? "published" : "draft", warnings);
    }

    private string MediaFolder(Title t, TitleVersion v) => Path.Combine(_options.PackageFolder, "media", t.Id, v.Version);

    // ---------------------------------------------------------------- devices

    public DeviceHeartbeatResponse Heartbeat(Account caller, DeviceHeartbeatRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.DeviceId)) throw new StoreProblem(400, "deviceId is required.");
        lock (_gate)
        {
            if (!_devices.TryGetValue(r.DeviceId, out var device))
                _devices[r.DeviceId] = device = new Device(r.DeviceId);
            device.AccountId = caller.Id;   // a device belongs to whoever signed in on it last
            device.Last = r;
            device.LastSeen = DateTimeOffset.UtcNow;
            var pending = device.Commands.Where(c => c.State == "pending").Select(c => new DeviceCommandDto(c.Id, c.Kind, c.PackageId)).ToList();
            return new DeviceHeartbeatResponse(device.Id, r.Name ?? device.Id, pending);
        }
    }

    public void SettleCommand(Account caller, string deviceId, long commandId, DeviceCommandResultRequest r)
    {
        lock (_gate)
        {
            var command = _devices.TryGetValue(deviceId, out var device) && device.AccountId == caller.Id
                ? device.Commands.FirstOrDefault(c => c.Id == commandId) : null;
            if (command is null) throw new StoreProblem(404, "No such command for this device.");
            if (command.State != "pending") return;   // settled already
            command.State = r.Succeeded ? "succeeded" : "failed";
            command.Error = r.Succeeded ? null : r.Error;
            command.SettledAt = DateTimeOffset.UtcNow;
        }
    }

    public PlaySessionBatchResponse StoreSessions(Account caller, string deviceId, PlaySessionBatchRequest r)
    {
        var accepted = new List<string>();
        lock (_gate)
            foreach (var s in r.Sessions ?? [])
                if (!string.IsNullOrWhiteSpace(s?.Id) && !string.IsNullOrWhiteSpace(s.PackageId))
                {
                    _sessions[s.Id] = (deviceId, s with { UserId = s.UserId ?? caller.Id });
                    accepted.Add(s.Id);
                }
        return new PlaySessionBatchResponse(accepted);
    }

    // ---------------------------------------------------------------- portal

    public CommandView QueueCommand(string deviceId, string? kind, string? packageId)
    {
        string[] kinds = [DeviceCommandKinds.Install, DeviceCommandKinds.Uninstall, DeviceCommandKinds.Launch, DeviceCommandKinds.Stop];
        if (kind is null || !kinds.Contains(kind)) throw new StoreProblem(400, $"kind must be one of {string.Join(", ", kinds)}.");
        if (string.IsNullOrWhiteSpace(packageId)) throw new StoreProblem(400, "packageId is required.");
        lock (_gate)
        {
            if (!_devices.TryGetValue(deviceId, out var device)) throw new StoreProblem(404, "No device with that id has sent a heartbeat.");
            var command = new Command(++_nextCommandId, kind, packageId);
            device.Commands.Add(command);
            return View(command);
        }
    }

    public IReadOnlyList<CommandView> Commands(string deviceId)
    {
        lock (_gate)
            return _devices.TryGetValue(deviceId, out var device)
                ? device.Commands.Select(View).ToList()
                : throw new StoreProblem(404, "No device with that id has sent a heartbeat.");
    }

    public IReadOnlyList<DeviceView> Devices()
    {
        lock (_gate)
            return _devices.Values.Select(d => new DeviceView(d.Id, d.Last?.Name ?? d.Id,
                d.AccountId is { } a && _accounts.TryGetValue(a, out var account) ? account.UserName : "",
                d.Last?.Platform ?? "", d.LastSeen, d.Last?.Installed ?? [], d.Last?.Running,
                _sessions.Values.Where(s => s.DeviceId == d.Id).Select(s => s.Session).ToList())).ToList();
    }

    private static CommandView View(Command c) => new(c.Id, c.Kind, c.PackageId, c.State, c.Error, c.QueuedAt, c.SettledAt);
}
