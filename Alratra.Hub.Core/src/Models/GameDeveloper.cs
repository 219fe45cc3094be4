/*
 * Holds a developer's name, empty by default, and an optional website.
 */
namespace Alratra.Hub.Core.Models;

public sealed record GameDeveloper
{
    public string Name { get; init; } = string.Empty;
    public string? Website { get; init; }
}
