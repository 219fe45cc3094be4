/*
 * Holds one refresh token string; same shape as LogoutRequest, but a distinct type.
 */
namespace Alratra.Contracts.Api;
public sealed record RefreshRequest(string RefreshToken);
