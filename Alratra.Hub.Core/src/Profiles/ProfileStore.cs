using System.Text.Json;

namespace Alratra.Hub.Core.Profiles;

/// <summary>
/// The hub's player profiles on disk. Each profile is a folder under <see cref="ProfilesRoot"/>
/// holding its profile.json and one save folder per game id; the file "current" names the
/// folder of the profile the hub starts with.
/// </summary>
public sealed class ProfileStore
{
    private const string ProfileFileName = "profile.json";
    private const string CurrentFileName = "current";

    public ProfileStore(string root) => ProfilesRoot = root;

    public string ProfilesRoot { get; }

    public PlayerProfile? Current { get; private set; }

    /// <summary>The current profile's folder, or null when no profile is loaded.</summary>
    public string? CurrentFolder => Current is { } p ? FolderOf(p) : null;

    /// <summary>Reads the current profile; false when there is none, so setup runs first.</summary>
    public bool TryLoad()
    {
        try
        {
            var pointer = Path.Combine(ProfilesRoot, CurrentFileName);
            if (!File.Exists(pointer))
                return false;
            var file = Path.Combine(ProfilesRoot, File.ReadAllText(pointer).Trim(), ProfileFileName);
            Current = File.Exists(file) ? JsonSerializer.Deserialize<PlayerProfile>(File.ReadAllText(file)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Current = null;
        }
        return Current is not null;
    }

    /// <summary>Writes the profile and makes it current; returns an error message, or null on success.</summary>
    public string? Link(PlayerProfile profile)
    {
        try
        {
            var folder = FolderOf(profile);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, ProfileFileName), JsonSerializer.Serialize(profile));
            File.WriteAllText(Path.Combine(ProfilesRoot, CurrentFileName), Path.GetFileName(folder));
            Current = profile;
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"Could not save the profile: {ex.Message}";
        }
    }

    /// <summary>Removes every profile folder and the current pointer; returns how many folders are left.</summary>
    public int DeleteAll()
    {
        Current = null;
        if (!Directory.Exists(ProfilesRoot))
            return 0;
        foreach (var folder in Directory.EnumerateDirectories(ProfilesRoot))
        {
            try { Directory.Delete(folder, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        File.Delete(Path.Combine(ProfilesRoot, CurrentFileName));
        return Directory.EnumerateDirectories(ProfilesRoot).Count();
    }

    private string FolderOf(PlayerProfile profile) => Path.Combine(ProfilesRoot, profile.AccountId.ToString("N"));
}
