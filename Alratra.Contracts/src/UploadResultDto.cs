/*
 * Upload outcome: package id, version and status as strings, plus warning messages.
 */
namespace Alratra.Contracts.Api;
public sealed record UploadResultDto(string PackageId, string Version, string Status, IReadOnlyList<string> Warnings);
