using Microsoft.Extensions.Logging;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Services;

namespace Alratra.Hub.Core.Store;

/// <summary>
/// Installs the latest version of a marketplace title: downloads the .zip, verifies its sha256, then installs it through the same
/// <see cref="GamePackageInstaller"/> pipeline that local installs use.
/// </summary>
public sealed class StoreInstaller
{
    private readonly MarketplaceClient _client;
    private readonly GamePackageInstaller _installer;
    private readonly string _cacheRoot;
    private readonly ILogger<StoreInstaller> _logger;

    public StoreInstaller(MarketplaceClient client, GamePackageInstaller installer, string cacheRoot, ILogger<StoreInstaller> logger)
    {
        _client = client;
        _installer = installer;
        _cacheRoot = cacheRoot;
        _logger = logger;
    }

    /// <summary>Installs (or updates to) the latest version of <paramref name="packageId"/>; returns the installed game.</summary>
    public async Task<InstalledGame> InstallLatestAsync(string packageId, IProgress<InstallProgress>? progress = null, CancellationToken ct = default)
    {
        // Checked before any network call so an unsigned user fails fast with Unauthorized.
        if (!_client.Session.IsSignedIn)
            throw new MarketplaceException("Sign in to the marketplace to install titles.", System.Net.HttpStatusCode.Unauthorized, null);

        progress?.Report(new InstallProgress(0, "Fetching details…"));
        var detail = await _client.GetGameAsync(packageId, ct).ConfigureAwait(false)
                     ?? throw new MarketplaceException("This title is no longer available.", System.Net.HttpStatusCode.NotFound, null);
        var latest = detail.Latest;

        // A fresh GUID per call keeps concurrent or repeated installs of the same title from
        // sharing one temp file.
        var temp = Path.Combine(_cacheRoot, "downloads", $"{packageId}-{Guid.NewGuid():N}.zip");
        try
        {
            // Download progress shares the 0..1 scale with the whole install, so reaching 1
            // switches the label to installing rather than showing 100%.
            var download = new Progress<double>(p => progress?.Report(new InstallProgress(p, p >= 1 ? "Installing…" : $"Downloading… {p * 100:0}%")));
            await _client.DownloadPackageAsync(latest.DownloadUrl, latest.Sha256, temp, download, ct).ConfigureAwait(false);

            progress?.Report(new InstallProgress(1, "Installing…"));
            InstalledGame installed;
            // The reader is disposed before the finally block deletes the zip, so the file is no
            // longer open when removal is attempted.
            using (var reader = new ZipPackageReader(temp))
            {
                installed = await _installer.InstallAsync(reader.Files, overwrite: true /* artifact hash-verified via sha */, ct).ConfigureAwait(false);
            }

            // The package's own id decides where it installed, so a mismatch leaves a stray
            // install; remove that version before failing, and compare case-insensitively so
            // casing alone never rejects the right title.
            if (!string.Equals(installed.Id, packageId, StringComparison.OrdinalIgnoreCase))
            {
                _installer.RemoveVersion(installed.Id, installed.Version);
                throw new MarketplaceException($"The downloaded package is '{installed.Id}', not '{packageId}'.", null, null);
            }

            // one version per game: keep only the version just installed
            var removed = _installer.RemoveOtherVersions(installed.Id, installed.Version);
            _logger.LogInformation("Installed {Id} {Version} from the marketplace ({Removed} older version(s) removed)", installed.Id, installed.Version, removed);
            return installed;
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation; a failed delete must not replace
            // the real outcome or exception.
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { /* leftover temp file; harmless */ }
        }
    }
}
