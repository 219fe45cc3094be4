namespace Alratra.Contracts.Api;

/// <summary>
/// What a device reports on each heartbeat: itself, its installed titles and the one running.
/// </summary>
public sealed record DeviceHeartbeatRequest(
    string DeviceId,
    string Name,
    string Platform,
    string? Manufacturer,
    string? Model,
    string? OsVersion,
    string? AppVersion,
    int Controllers,
    IReadOnlyList<DeviceTitleDto> Installed,
    RunningTitleDto? Running);

public sealed record DeviceTitleDto(string PackageId, string Version);

public sealed record RunningTitleDto(string PackageId, string Version);

/// <summary>
/// The marketplace's answer: the device as it knows it and the commands waiting for it.
/// </summary>
public sealed record DeviceHeartbeatResponse(string DeviceId, string Name, IReadOnlyList<DeviceCommandDto> Commands);

/// <summary>
/// Kind is one of <see cref="DeviceCommandKinds"/>.
/// </summary>
public sealed record DeviceCommandDto(long Id, string Kind, string PackageId);

public sealed record DeviceCommandResultRequest(bool Succeeded, string? Error);
