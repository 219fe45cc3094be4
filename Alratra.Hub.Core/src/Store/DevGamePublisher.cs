using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Alratra.Contracts.Api;
using Alratra.Hub.Core.Models;

namespace Alratra.Hub.Core.Store;

/// <summary>
/// Publishes a development-folder game: packs its folder into a zip in the cache folder, uploads
/// it to the marketplace and removes the zip again. A refusal reaches the caller as the
/// <see cref="MarketplaceException"/> the client throws, with the marketplace's details.
/// </summary>
public sealed class DevGamePublisher
{
    private readonly MarketplaceClient _client;
    private readonly string _cacheRoot;
    private readonly ILogger<DevGamePublisher> _logger;

    public DevGamePublisher(MarketplaceClient client, string cacheRoot, ILogger<DevGamePublisher> logger)
    {
        _client = client;
        _cacheRoot = cacheRoot;
        _logger = logger;
    }

    public async Task<UploadResultDto> PublishAsync(InstalledGame game, bool submitForReview)
    {
        var zip = Path.Combine(_cacheRoot, "publish", $"{game.Id}-{game.Version}-{Guid.NewGuid():N}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        try
        {
            ZipFile.CreateFromDirectory(game.InstallPath, zip, CompressionLevel.Optimal, includeBaseDirectory: false);
            var result = await _client.UploadPackageAsync(zip, releaseNotes: null, submitForReview).ConfigureAwait(false);
            _logger.LogInformation("Published {Id} {Version}: {Status}", result.PackageId, result.Version, result.Status);
            return result;
        }
        finally
        {
            try { if (File.Exists(zip)) File.Delete(zip); } catch (IOException) { /* leftover zip in the cache; harmless */ }
        }
    }
}
