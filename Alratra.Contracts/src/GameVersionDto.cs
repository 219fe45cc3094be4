/*
 * Immutable record describing one published game version, its download and checksum.
 */
namespace Alratra.Contracts.Api;

public sealed record GameVersionDto(
    string Version,
    string SdkVersion,
    long SizeBytes,
    string Sha256,
    string ReleaseNotes,
    DateTimeOffset PublishedAt,
    string DownloadUrl);
