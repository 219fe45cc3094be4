namespace Alratra.Contracts.Api;

/// <summary>
/// One play session as the device recorded it; EndedAt is null only for a session still open.
/// </summary>
public sealed record PlaySessionDto(
    string Id,
    string PackageId,
    string Name,
    string Version,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    bool Incomplete,
    string? UserId);

public sealed record PlaySessionBatchRequest(IReadOnlyList<PlaySessionDto> Sessions);

/// <summary>
/// The ids the marketplace stored; the device deletes only those.
/// </summary>
public sealed record PlaySessionBatchResponse(IReadOnlyList<string> Accepted);
