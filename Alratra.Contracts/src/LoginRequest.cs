/*
 * Immutable record carrying an email, a password and a device name together.
 */
namespace Alratra.Contracts.Api;
public sealed record LoginRequest(string Email, string Password, string DeviceName);
