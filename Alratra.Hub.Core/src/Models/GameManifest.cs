namespace Alratra.Hub.Core.Models;

/// <summary>
/// The manifest.json at the root of every installable game package.
///
/// Unknown fields are ignored on purpose: the package format evolves, and hubs must keep
/// reading manifests written after them.
/// </summary>
public sealed record GameManifest
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;

    /// <summary>Entry document inside the package (relative path).</summary>
    public string Entry { get; set; } = "index.html";

    public string? Description { get; init; }
    public GameDeveloper? Developer { get; init; }
    public string? Icon { get; init; }
    public string? Cover { get; init; }
    public string? Orientation { get; init; }

    /// <summary>
    /// The defaults let a manifest that leaves these sections out still read as one player with
    /// empty device lists.
    /// </summary>
    public GamePlayers Players { get; init; } = new();

    /// <summary>Controller types the game needs before it can start.</summary>
    public GameDeviceList Requirements { get; init; } = new();

    /// <summary>Controller types the game can use if present; missing ones must not block launch.</summary>
    public GameDeviceList Inputs { get; init; } = new();
}
