using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Alratra.Hub.Core.Services;

namespace Alratra.Hub.Core.Store;

/// <summary>
/// A published package opened in place: the .zip is read directly, so installing
/// never extracts it on the way.
///
/// Files are streamed straight from the archive when they are opened.
/// </summary>
public sealed class ZipPackageReader : IDisposable
{
    private readonly ZipArchive _archive;

    public ZipPackageReader(string zipPath)
    {
        _archive = ZipFile.OpenRead(zipPath);

        // A package is a folder. It almost always holds everything under a single
        // wrapping folder, but one written flat is just as valid — strip that folder
        // when there is one, and leave the paths alone when there is not.
        List<(ZipArchiveEntry Entry, string Path)> entries;
        try
        {
            // Directory entries, whose names end in a slash, are skipped so that only files become
            // package files.
            entries = _archive.Entries
                .Where(e => !e.FullName.EndsWith('/') && !e.FullName.EndsWith('\\'))
                .Select(e => (Entry: e, Path: EntryPath(e)))
                .ToList();
        }
        catch
        {
            // The archive is already open here, so an entry rejected by EntryPath must close it
            // before the exception leaves the constructor.
            _archive.Dispose();
            throw;
        }

        var prefix = CommonFolder(entries.Select(e => e.Path));

        // The common prefix is cut from every path, so "game/index.html" becomes "index.html"; the
        // streams are opened lazily and need the archive to stay undisposed.
        Files = entries
            .Select(e => new PackageFile(e.Path[prefix.Length..], e.Entry.Open))
            .ToList();
    }

    public IReadOnlyCollection<PackageFile> Files { get; }

    public void Dispose() => _archive.Dispose();

    /// <summary>
    /// The entry's path inside the package, with '/' separators. Entries that would
    /// land outside the package folder are refused.
    /// </summary>
    private static string EntryPath(ZipArchiveEntry entry)
    {
        var path = entry.FullName.Replace('\\', '/').TrimStart('/');
        // A path containing a ".." segment or a rooted path could write outside the install
        // folder, so the whole package is refused.
        if (Path.IsPathRooted(path) || path.Split('/').Contains(".."))
            throw new InvalidDataException($"The package holds an entry outside its folder: {entry.FullName}");
        return path;
    }

    /// <summary>
    /// Returns the folder every path shares — empty unless they all sit in the same
    /// one. A file at the root means nothing is stripped.
    /// </summary>
    private static string CommonFolder(IEnumerable<string> paths)
    {
        string? common = null;
        foreach (var path in paths)
        {
            var slash = path.IndexOf('/');
            // A file at the root means there is no wrapping folder, so nothing is stripped.
            if (slash < 0) return string.Empty;

            // The slash stays in the folder, so "game/" is cut cleanly from "game/a.txt" to give
            // "a.txt".
            var folder = path[..(slash + 1)];
            if (common is null) common = folder;
            else if (common != folder) return string.Empty;
        }
        // When there are no files at all, the result is empty rather than null.
        return common ?? string.Empty;
    }
}
