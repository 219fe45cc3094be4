/*
 * Installs game packages, given as paths with stream openers, into a games root laid out as
 * id/version folders. InstallAsync first reads and checks the manifest. It then copies every file
 * into a new staging folder beside the root, rejecting paths that leave it, and moves that folder
 * into place. Ids and versions must pass SafeSegment, which also keeps the listing and removal
 * methods inside the root. Removals return false instead of throwing when a folder is missing or
 * cannot be deleted.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Alratra.Hub.Core.Models;

namespace Alratra.Hub.Core.Services;

public sealed record PackageFile(string Path, Func<Stream> Open);

public sealed partial class GamePackageInstaller
{
    private string _gamesRoot;
    private const string ManifestFileName = "manifest.json";

    public GamePackageInstaller(string gamesRoot)
    {
        _gamesRoot = gamesRoot;
    }

    public async Task<GameManifest> ReadManifestAsync(IReadOnlyCollection<PackageFile> files,
        CancellationToken ct = default)
    {
        // The comparison is exact and case-sensitive after normalizing, so "/manifest.json"
        // matches but "sub/manifest.json" does not, and the first match wins.
        PackageFile file = files
            .FirstOrDefault(f => NormalizePath(f.Path) == ManifestFileName)
            ?? throw new InvalidDataException("The package has no manifest.json.");
        await using Stream stream = file.Open();
        GameManifest? manifest = await JsonSerializer
            .DeserializeAsync(stream, ManifestJsonContext.Default.GameManifest, ct)
            .ConfigureAwait(false);
        // Id and version become folder names, so they must be safe single path segments.
        if (manifest == null || manifest.Name.Length == 0
            || !SafeSegment().IsMatch(manifest.Id) || !SafeSegment().IsMatch(manifest.Version))
            throw new InvalidDataException("The package manifest needs a valid id, name and version.");
        return manifest;
    }

    public async Task<InstalledGame> InstallAsync(IReadOnlyCollection<PackageFile> files,
        bool overwrite = false, CancellationToken ct = default)
    {
        GameManifest manifest = await ReadManifestAsync(files, ct).ConfigureAwait(false);
        string target = Path.Combine(_gamesRoot, manifest.Id, manifest.Version);
        // Without overwrite, a manifest already in the target counts as installed, and the
        // package's manifest is returned without copying anything.
        if (!overwrite && File.Exists(Path.Combine(target, ManifestFileName)))
            return new InstalledGame(manifest, target);
        // Copy next to the destination first and only move into place afterwards, so a broken
        // copy never replaces an installed build.
        string staging = Path.Combine(
            Path.TrimEndingDirectorySeparator(_gamesRoot) + ".staging",
            Guid.NewGuid().ToString("N"));
        try
        {
            foreach (PackageFile file in files)
            {
                ct.ThrowIfCancellationRequested();
                // A blank path, or one that resolves to the staging root or outside it, aborts the
                // whole install.
                string destination = GamePaths.ResolveInside(staging, NormalizePath(file.Path))
                    ?? throw new InvalidDataException($"The package path '{file.Path}' is not allowed.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using Stream source = file.Open();
                await using FileStream output = File.Create(destination);
                await source.CopyToAsync(output, ct).ConfigureAwait(false);
            }
            // The old build is deleted only after every file has been copied; Directory.Move needs
            // the target to be absent and its parent folder to exist.
            if (Directory.Exists(target))
                Directory.Delete(target, recursive: true);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(staging, target);
        }
        finally
        {
            // After a successful move the staging folder is gone; after a failure or cancellation
            // this removes the partial copy.
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
        }
        return new InstalledGame(manifest, target);
    }

    public IReadOnlyList<string> GetInstalledVersions(string id)
    {
        string? gameRoot = SafeSegment().IsMatch(id)
            ? Path.Combine(_gamesRoot, id)
            : null;
        if (gameRoot == null || !Directory.Exists(gameRoot))
            return Array.Empty<string>();
        // Only subfolders that hold a manifest count, so an emptied or half-written folder is not
        // reported as a version.
        return Directory.EnumerateDirectories(gameRoot)
            .Where(d => File.Exists(Path.Combine(d, ManifestFileName)))
            .Select(Path.GetFileName)
            .ToList()!;
    }

    public int RemoveOtherVersions(string id, string keepVersion)
    {
        int removed = 0;
        foreach (string version in GetInstalledVersions(id))
        {
            if (string.Equals(version, keepVersion, StringComparison.OrdinalIgnoreCase))
                continue;
            if (RemoveVersion(id, version))
                removed++;
        }
        return removed;
    }

    public bool RemoveVersion(string id, string version)
    {
        if (!SafeSegment().IsMatch(id) || !SafeSegment().IsMatch(version))
            return false;
        return DeleteFolder(
            Path.Combine(_gamesRoot, id, version));
    }

    public bool Uninstall(string id)
    {
        if (!SafeSegment().IsMatch(id))
            return false;
        return DeleteFolder(Path.Combine(_gamesRoot, id));
    }

    private static bool DeleteFolder(string dir)
    {
        if (!Directory.Exists(dir))
            return false;
        try
        {
            Directory.Delete(dir, recursive: true);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// "\data\a.png" becomes "data/a.png".
    /// </summary>
    private static string NormalizePath(string path) => path.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Starts with a letter or digit, then allows letters, digits, '_', '+', '-' and single dots:
    /// "1.2.0" passes, but "a..b", ".hidden" and "a/b" fail.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9](?:[A-Za-z0-9_+-]|\\.(?!\\.))*$")]
    private static partial Regex SafeSegment();
}

internal static class GamePaths
{
    /// <summary>
    /// Returns the full path only when it lies strictly below the root. The root gets a trailing
    /// separator before the prefix test, so "/games2" is not taken as inside "/games". With root
    /// "/s", the path "../x" resolves to "/x" and returns null.
    /// </summary>
    public static string? ResolveInside(string rootPath, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return null;
        ReadOnlySpan<char> rootBase = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(rootPath));
        string rootFolder = string.Concat(rootBase, new ReadOnlySpan<char>(in Path.DirectorySeparatorChar));
        string combined = Path.GetFullPath(Path.Combine(rootFolder, relativePath));
        return combined.StartsWith(rootFolder, StringComparison.Ordinal) && combined.Length > rootFolder.Length
            ? combined
            : null;
    }
}
