/*
 * Two immutable records carry game data across an API: a compact summary and a fuller detail view;
 * record equality compares their array members by reference, not contents.
 */
namespace Alratra.Contracts.Api;

/// <summary>
/// Summary form, which carries the size in bytes and the publish time with its offset.
/// </summary>
public sealed record GameSummaryDto(
    string PackageId,
    string Name,
    string Description,
    string DeveloperName,
    string Version,
    string? IconUrl,
    string? CoverUrl,
    string[] Categories,
    string[] RequiredDevices,
    string[] OptionalDevices,
    int PlayersMin,
    int PlayersMax,
    string AgeRating,
    long SizeBytes,
    int DownloadCount,
    DateTimeOffset PublishedAt);

/// <summary>
/// The two trailing video fields default to null, so callers may omit them.
/// </summary>
public sealed record GameDetailDto(
    string PackageId,
    string Name,
    string Description,
    string DeveloperName,
    string? DeveloperWebsite,
    string? IconUrl,
    string? CoverUrl,
    string[] ScreenshotUrls,
    string[] Categories,
    string[] RequiredDevices,
    string[] OptionalDevices,
    int PlayersMin,
    int PlayersMax,
    string Orientation,
    string AgeRating,
    string[] Languages,
    string CameraMode,
    int DownloadCount,
    GameVersionDto Latest,
    IReadOnlyList<GameVersionDto> Versions,
    string? IntroVideoUrl = null,
    string[]? VideoUrls = null);
