/*
 * User identity with developer and admin flags; UserName is optional, defaulting to null.
 */
namespace Alratra.Contracts.Api;
public sealed record UserDto(string Id, string Email, string DisplayName, bool IsDeveloper, bool IsAdmin, string? UserName = null);
