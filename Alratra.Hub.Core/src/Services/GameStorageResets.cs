namespace Alratra.Hub.Core.Services;

/// <summary>
/// Pending requests live as one id per line in a file under the games root, so they survive
/// restarts; ids compare ignoring case.
/// </summary>
public sealed class GameStorageResets
{
    private string _gamesRoot;
    private const string FileName = ".clear-storage";
    private readonly object _lock = new object();

    public GameStorageResets(string gamesRoot)
    {
        _gamesRoot = gamesRoot;
    }

    /// <summary>
    /// Rewrites the file only when the id was not already pending.
    /// </summary>
    public void Request(string id)
    {
        lock (_lock)
        {
            HashSet<string>? pending = Read();
            if (pending is not null && pending.Add(id))
                Write(pending);
        }
    }

    public bool IsPending(string id)
    {
        lock (_lock)
            return Read()?.Contains(id) == true;
    }

    /// <summary>
    /// Returns true once per request and clears it, so a reset is carried out a single time.
    /// </summary>
    public bool TakePending(string id)
    {
        lock (_lock)
        {
            HashSet<string>? pending = Read();
            if (pending is null || !pending.Remove(id))
                return false;
            // Taken only once the file no longer names it, so a failed write leaves it for the next start.
            return Write(pending);
        }
    }

    private HashSet<string>? Read()
    {
        string path = Path.Combine(_gamesRoot, FileName);
        try
        {
            return File.Exists(path)
                ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            // An unreadable file reads as nothing pending and is left as it is, so no write erases
            // the requests it holds.
            return null;
        }
    }

    private bool Write(HashSet<string> pending)
    {
        string path = Path.Combine(_gamesRoot, FileName);
        try
        {
            // An empty set deletes the file instead of writing an empty one.
            if (pending.Count == 0)
            {
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            Directory.CreateDirectory(_gamesRoot);
            // Sorted output keeps the file identical for the same set of ids.
            File.WriteAllLines(path, pending.OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
