/*
 * Holds required and optional string lists that compare by their contents rather than by array
 * reference.
 */
namespace Alratra.Hub.Core.Models;

public sealed record GameDeviceList
{
    public string[]? Required { get; init; }
    public string[]? Optional { get; init; }

    /// <summary>Lists compare by content; a missing list equals an empty one.</summary>
    public bool Equals(GameDeviceList? other) =>
        other is not null
        && ((ReadOnlySpan<string>)(Required ?? Array.Empty<string>()))
            .SequenceEqual((ReadOnlySpan<string>)(other.Required ?? Array.Empty<string>()))
        && ((ReadOnlySpan<string>)(Optional ?? Array.Empty<string>()))
            .SequenceEqual((ReadOnlySpan<string>)(other.Optional ?? Array.Empty<string>()));

    /// <summary>
    /// Hashes only the two lengths, with null counted as 0, so lists that are equal by content,
    /// such as null and an empty array, always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Required?.Length ?? 0, Optional?.Length ?? 0);
}
