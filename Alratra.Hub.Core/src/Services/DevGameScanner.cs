using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Alratra.Hub.Core.Models;

namespace Alratra.Hub.Core.Services;

/// <summary>
/// A game found in a developer's workspace, with the reason it cannot be played, if any,
/// and the installed game that shares its id, if there is one.
/// </summary>
public sealed record DevGame(
    InstalledGame Game,
    string? Problem = null,
    InstalledGame? Conflict = null)
{
    public bool IsPlayable => Problem is null && Conflict is null;
}

/// <summary>
/// Finds games under a workspace folder in the same layout the library uses —
/// <c>&lt;root&gt;/&lt;id&gt;/&lt;version&gt;/</c>.
/// </summary>
public sealed class DevGameScanner
{
    private const string ManifestFileName = "manifest.json";

    public async Task<IReadOnlyList<DevGame>> ScanAsync(
        string root,
        IReadOnlyCollection<InstalledGame> production,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return Array.Empty<DevGame>();

        // Ids are matched without regard to case, and when two installed games share an id the
        // first one listed is the one reported as the conflict.
        var installed = production
            .GroupBy(g => g.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var games = new List<DevGame>();
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            ct.ThrowIfCancellationRequested();
            var game = await ReadGameAsync(dir, ct).ConfigureAwait(false);
            // A conflict is only checked for games that read cleanly; a broken game keeps its
            // Problem and has no Conflict.
            if (game.Problem is null && installed.TryGetValue(game.Game.Id, out var conflict))
                game = game with { Conflict = conflict };
            games.Add(game);
        }
        return [.. games.OrderBy(g => g.Game.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// The newest version folder under <paramref name="gameDir"/> that holds a manifest —
    /// the same rule the library uses. When none does, explain why, and what to do
    /// about it.
    /// </summary>
    private static async Task<DevGame> ReadGameAsync(string gameDir, CancellationToken ct)
    {
        var folderName = Path.GetFileName(gameDir);

        InstalledGame? newest = null;
        string? firstError = null;
        foreach (var versionDir in Directory.EnumerateDirectories(gameDir))
        {
            ct.ThrowIfCancellationRequested();
            // Folders without a manifest are skipped silently, so stray folders such as assets do
            // not produce errors.
            if (!File.Exists(Path.Combine(versionDir, ManifestFileName))) continue;

            var (game, error) = await TryReadAsync(versionDir, ct).ConfigureAwait(false);
            // A broken manifest in one version folder does not hide a valid one beside it; the
            // newest readable version wins.
            if (game is not null && (newest is null || FileSystemGameLibrary.CompareVersions(game.Version, newest.Version) > 0))
                newest = game;
            // Only the first read error is kept, and it is shown only when no version could be
            // read at all.
            firstError ??= error;
        }

        if (newest is null)
        {
            // A manifest one level up is the commonest slip — say so, rather than that
            // there is no manifest at all.
            var problem = firstError ??
                (File.Exists(Path.Combine(gameDir, ManifestFileName))
                    ? $"The manifest must be in a version folder: {folderName}/<version>/{ManifestFileName}."
                    : $"No version folder with a {ManifestFileName} (expected {folderName}/<version>/{ManifestFileName}).");
            return new DevGame(Placeholder(folderName, gameDir), problem);
        }

        // The newest version's own folder name, compared below against the manifest's version.
        var versionFolder = Path.GetFileName(newest.InstallPath);

        // One game per folder: the folder must carry the manifest's id.
        if (!string.Equals(folderName, newest.Id, StringComparison.OrdinalIgnoreCase))
            return new DevGame(newest, $"The folder is named '{folderName}' but the manifest id is '{newest.Id}'. Rename the folder to the id.");

        // The version folder must match the manifest's version.
        if (!string.Equals(versionFolder, newest.Version, StringComparison.OrdinalIgnoreCase))
            return new DevGame(newest, $"The version folder is named '{versionFolder}' but the manifest version is '{newest.Version}'. Rename the folder to the version.");

        if (string.IsNullOrWhiteSpace(newest.Manifest.Entry))
            return new DevGame(newest, $"{folderName}/{versionFolder}/{ManifestFileName} has no entry. Add one, e.g. \"entry\": \"index.html\".");

        // By this point the entry is set, so CanLaunch failing is reported as a missing entry
        // file.
        if (!newest.CanLaunch)
            return new DevGame(newest, $"The entry file '{newest.Manifest.Entry}' was not found in {folderName}/{versionFolder}.");

        return new DevGame(newest);
    }

    /// <summary>
    /// Reads one version folder's manifest, saying <i>which</i> one on failure.
    /// </summary>
    private static async Task<(InstalledGame? Game, string? Error)> TryReadAsync(string versionDir, CancellationToken ct)
    {
        // Builds a "<game>/<version>/manifest.json" label so that each message names the exact
        // file at fault.
        var where = $"{Path.GetFileName(Path.GetDirectoryName(versionDir))}/{Path.GetFileName(versionDir)}/{ManifestFileName}";
        try
        {
            await using var stream = File.OpenRead(Path.Combine(versionDir, ManifestFileName));
            var manifest = await JsonSerializer
                .DeserializeAsync(stream, ManifestJsonContext.Default.GameManifest, ct)
                .ConfigureAwait(false);

            if (manifest is null || string.IsNullOrEmpty(manifest.Id)
                || string.IsNullOrEmpty(manifest.Name)
                || string.IsNullOrEmpty(manifest.Version))
                return (null, $"{where} needs an id, a name and a version.");

            return (new InstalledGame(manifest, versionDir) { IsDevelopment = true }, null);
        }
        catch (JsonException e) { return (null, $"{where} is not valid JSON: {e.Message}"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return (null, $"{where} could not be read: {e.Message}"); }
    }

    /// <summary>Enough to show, and to say why it could not be played.</summary>
    private static InstalledGame Placeholder(string folderName, string gameDir) => new(
        new GameManifest { Id = folderName, Name = folderName, Version = "?" }, gameDir)
    {
        IsDevelopment = true,
    };
}
