/*
 * Scans a root folder in which each subfolder is a game and each of that folder's subfolders is a
 * version, reading each version's manifest.json and keeping only the highest version per game.
 * GetInstalledGamesAsync drives the scan, TryReadAsync turns one version folder into a game or
 * null, and CompareVersions orders the versions. DevGameScanner calls CompareVersions too, so both
 * pick versions by the same rule. A missing root yields an empty list, and the result is sorted by
 * name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Alratra.Hub.Core.Models;

namespace Alratra.Hub.Core.Services;

/// <summary>
/// A library laid out on disk in the same shape the store delivers:
/// <c>&lt;root&gt;/&lt;game-id&gt;/&lt;version&gt;/manifest.json</c>.
/// </summary>
public sealed class FileSystemGameLibrary : IGameLibrary
{
    private const string ManifestFileName = "manifest.json";

    public FileSystemGameLibrary(string gamesRoot) => GamesRoot = gamesRoot;

    public string GamesRoot { get; }

    public async Task<IReadOnlyList<InstalledGame>> GetInstalledGamesAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(GamesRoot))
            return [];

        var games = new List<InstalledGame>();
        foreach (var gameDir in Directory.EnumerateDirectories(GamesRoot))
        {
            // When no version folder yields a valid manifest, newest stays null and the game is
            // left out of the list.
            InstalledGame? newest = null;
            // Equal versions keep the folder seen first, since only a strictly greater one
            // replaces it, and the file system decides the enumeration order.
            foreach (var versionDir in Directory.EnumerateDirectories(gameDir))
            {
                ct.ThrowIfCancellationRequested();
                var game = await TryReadAsync(versionDir, ct).ConfigureAwait(false);
                if (game is null) continue;

                // Keep only the newest version folder per game.
                if (newest is null || CompareVersions(game.Version, newest.Version) > 0)
                    newest = game;
            }
            if (newest is not null) games.Add(newest);
        }

        return [.. games.OrderBy(g => g.Name, System.StringComparer.CurrentCultureIgnoreCase)];
    }

    private static async Task<InstalledGame?> TryReadAsync(string versionDir, CancellationToken ct)
    {
        var manifestPath = Path.Combine(versionDir, ManifestFileName);
        if (!File.Exists(manifestPath)) return null;

        try
        {
            await using var stream = File.OpenRead(manifestPath);
            var manifest = await JsonSerializer
                .DeserializeAsync(stream, ManifestJsonContext.Default.GameManifest, ct)
                .ConfigureAwait(false);

            // A manifest without an id, a name or a version is skipped just like a missing one.
            if (manifest is null || string.IsNullOrEmpty(manifest.Id)
                || string.IsNullOrEmpty(manifest.Name)
                || string.IsNullOrEmpty(manifest.Version))
                return null;

            return new InstalledGame(manifest, versionDir);
        }
        // A manifest that cannot be read, being locked or barred, skips its folder like a malformed one.
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Compares versions by <see cref="System.Version"/>, treating unparsable ones as 0.0.</summary>
    internal static int CompareVersions(string a, string b)
    {
        // Only the text before the first '-' or '+' is parsed, so "1.2.0-beta" compares as 1.2.0.
        // Version.TryParse needs at least two parts, so both "3" and "latest" become 0.0 and lose
        // to any parsable version.
        static System.Version Parse(string v) =>
            System.Version.TryParse(v.Split('-', '+')[0], out var parsed) ? parsed : new System.Version(0, 0);
        return Parse(a).CompareTo(Parse(b));
    }
}
