/*
 * Records for registration and user-name availability checks.
 */
namespace Alratra.Contracts.Api;

/// <summary>
/// Omitting UserName yields null despite its non-nullable type.
/// </summary>
public sealed record RegisterRequest(
    string Email,
    string Password,
    string DisplayName,
    string UserName = null!);

public sealed record UserNameAvailabilityDto(
    string UserName,
    bool IsAvailable,
    string? Reason);
