using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alratra.Contracts.Api;

/// <summary>
/// Source-generated JSON context for the Store API types.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(PagedResult<GameSummaryDto>))]
[JsonSerializable(typeof(GameSummaryDto))]
[JsonSerializable(typeof(GameDetailDto))]
[JsonSerializable(typeof(GameVersionDto))]
[JsonSerializable(typeof(CheckUpdatesRequest))]
[JsonSerializable(typeof(CheckUpdatesResponse))]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(UserNameAvailabilityDto))]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(LogoutRequest))]
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(UserDto))]
[JsonSerializable(typeof(ApiError))]
[JsonSerializable(typeof(UploadResultDto))]
[JsonSerializable(typeof(DeviceHeartbeatRequest))]
[JsonSerializable(typeof(DeviceHeartbeatResponse))]
[JsonSerializable(typeof(DeviceCommandResultRequest))]
[JsonSerializable(typeof(IReadOnlyList<DeviceTitleDto>))]
[JsonSerializable(typeof(PlaySessionBatchRequest))]
[JsonSerializable(typeof(PlaySessionBatchResponse))]
public sealed partial class StoreJsonContext : JsonSerializerContext;
