/*
 * Records for an update check: a request carries installed package versions, and the response
 * carries a list of UpdateInfoDto results.
 */
namespace Alratra.Contracts.Api;

public sealed record CheckUpdatesRequest(
    IReadOnlyList<InstalledVersionDto> Installed);

public sealed record InstalledVersionDto(
    string PackageId,
    string Version);

public sealed record UpdateInfoDto(
    string PackageId,
    string LatestVersion,
    bool HasUpdate,
    bool IsAvailable,
    long SizeBytes,
    string DownloadUrl);

public sealed record CheckUpdatesResponse(
    IReadOnlyList<UpdateInfoDto> Results);
