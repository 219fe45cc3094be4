/*
 * Gives each installed game its own https host and serves its files from there. HostFor turns the
 * game id into a host label under a fixed suffix, and EntryUrl puts that host together with the
 * manifest's entry file to make the start URL. ResolveRequest maps an incoming request path to a
 * file through the game, and ContentTypeFor chooses the response type by file extension.
 */
using Alratra.Hub.Core.Models;

namespace Alratra.Hub.Core.Services;

public static class GameOrigin
{
    private const string Suffix = ".games.alratra.invalid";

    public static string HostFor(string gameId)
    {
        // The output has the input's length, and leading or trailing dots and dashes are trimmed
        // afterwards, so "My Game!" becomes "my-game-" and then "my-game".
        string id = string.Create(gameId.Length, gameId, static (span, id) =>
        {
            for (int i = 0; i < id.Length; i++)
            {
                char c = char.ToLowerInvariant(id[i]);
                span[i] = c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '.' ? c : '-';
            }
        }).Trim('.', '-');
        return id + Suffix;
    }

    public static string EntryUrl(InstalledGame game)
    {
        string relative = game.Manifest.Entry.Replace('\\', '/').TrimStart('/');
        // Each segment is escaped on its own so the slashes survive: "levels/a b.html" becomes
        // "levels/a%20b.html".
        string[] parts = relative.Split('/').Select(Uri.EscapeDataString).ToArray();
        return "https://" + HostFor(game.Id) + "/" + string.Join('/', parts);
    }

    public static string? ResolveRequest(InstalledGame game, string path)
    {
        string trimmed = (path ?? string.Empty).TrimStart('/');
        // A null or empty path, such as a request for "/", serves the manifest's entry file.
        return game.ResolveFile(trimmed.Length == 0 ? game.Manifest.Entry : trimmed);
    }

    /// <summary>
    /// Case is ignored, and a missing or unknown extension falls back to application/octet-stream.
    /// </summary>
    public static string ContentTypeFor(string filePath) => Path.GetExtension(filePath).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html",
        ".mjs" or ".js" => "text/javascript",
        ".css" => "text/css",
        ".json" or ".map" => "application/json",
        ".txt" => "text/plain",
        ".xml" => "application/xml",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".ico" => "image/x-icon",
        ".wasm" => "application/wasm",
        ".mp3" => "audio/mpeg",
        ".ogg" => "audio/ogg",
        ".wav" => "audio/wav",
        ".m4a" => "audio/mp4",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".otf" => "font/otf",
        _ => "application/octet-stream",
    };
}
