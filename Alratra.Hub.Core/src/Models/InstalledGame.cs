using System.Collections.Generic;
using System.IO;
using Alratra.Hub.Core.Services;

namespace Alratra.Hub.Core.Models;

/// <summary>
/// A game that is actually present on disk: the manifest together with where it lives.
///
/// The manifest is data and describes relative paths only. Anything that resolves one of those paths against the
/// install directory lives here, because the manifest does not know where it was installed.
/// </summary>
public sealed record InstalledGame(GameManifest Manifest, string InstallPath)
{
    public string Id => Manifest.Id;
    public string Name => Manifest.Name;
    public string Version => Manifest.Version;
    public string? DeveloperName => Manifest.Developer?.Name;
    public string? Description => Manifest.Description;

    /// <summary>
    /// True for a manifest the developer placed on disk by hand rather than imported.
    /// </summary>
    public bool IsDevelopment { get; init; }

    /// <summary>
    /// Rebuilt from the manifest on every read rather than cached.
    /// </summary>
    public IReadOnlyList<GameInputDevice> InputDevices => GameInputDevice.FromManifest(Manifest);

    public string? IconPath => ResolveFile(Manifest.Icon);
    public string? CoverPath => ResolveFile(Manifest.Cover);
    public string? EntryPath => ResolveFile(Manifest.Entry);

    /// <summary>
    /// True only when the launch file is actually on disk.
    /// </summary>
    public bool CanLaunch => EntryPath is not null;

    public string? ResolveFile(string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
        {
            return null;
        }

        // Returns null when the relative path would land outside the install folder, so a manifest
        // cannot point at files elsewhere on disk.
        var path = GamePaths.ResolveInside(InstallPath, relative);
        // A path that resolves but has no file on disk is also reported as null, which is what
        // CanLaunch relies on.
        return path is not null && File.Exists(path) ? path : null;
    }
}
