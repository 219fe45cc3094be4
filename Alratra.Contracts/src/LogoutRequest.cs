/*
 * Immutable record wrapping a single refresh token string as its only value.
 */
namespace Alratra.Contracts.Api;
public sealed record LogoutRequest(string RefreshToken);
