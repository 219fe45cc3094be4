using Alratra.Contracts.Api;

namespace Alratra.Hub.Core.Store;

/// <summary>
/// A signed-in marketplace session, immutable.
/// </summary>
public sealed record StoredSession(
    string ServerUrl,
    string AccessToken,
    DateTimeOffset? AccessTokenExpiresAt,
    string RefreshToken,
    DateTimeOffset? RefreshTokenExpiresAt,
    UserDto User);

[System.Text.Json.Serialization.JsonSerializable(typeof(StoredSession))]
internal sealed partial class StoredSessionJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
