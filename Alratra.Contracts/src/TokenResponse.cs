/*
 * Pairs access and refresh tokens, each with its own expiry, plus user data.
 */
namespace Alratra.Contracts.Api;
public sealed record TokenResponse(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAt,
    UserDto User);
