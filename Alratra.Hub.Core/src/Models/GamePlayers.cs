/*
 * Holds a player-count range that defaults to exactly one player.
 */
namespace Alratra.Hub.Core.Models;

public sealed record GamePlayers
{
    public int Min { get; init; } = 1;
    public int Max { get; init; } = 1;
}
