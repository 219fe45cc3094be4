using Alratra.Hub.Core.Store;

namespace Alratra.Hub.Services;

/// <summary>
/// Local Developer mode on Windows: build locally inside a folder the user explicitly
/// selects. It never scans for, or assumes access to, a default working directory.
/// </summary>
public sealed class DeveloperMode
{
    private const string EnabledKey = "alratra.developer.enabled";
    private const string FolderKey = "alratra.developer.folder";

    private readonly StoreSession _session;

    public DeveloperMode(StoreSession session)
    {
        _session = session;
    }

    // Linux runs the plain net10.0 build that stands in for the Windows head.
    public static bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

    /// <summary>
    /// The feature is available only on a supported platform and only while signed into a
    /// developer account. The user's local setting below cannot override either condition.
    /// </summary>
    public bool IsAvailable => IsSupported && _session.IsSignedIn && _session.User?.IsDeveloper == true;

    public bool IsEnabled
    {
        // Defaults to off, so a fresh install or a Reset leaves Developer mode disabled.
        get => Preferences.Default.Get(EnabledKey, false);
        set => Preferences.Default.Set(EnabledKey, value);
    }

    /// <summary>
    /// The explicitly granted local folder that games are built and installed from. No other
    /// directory is accessed by this feature.
    /// </summary>
    public string? Folder
    {
        get
        {
            var folder = Preferences.Default.Get(FolderKey, string.Empty);
            // An empty stored string means no folder, so callers only ever see null or a real
            // path.
            return string.IsNullOrEmpty(folder) ? null : folder;
        }
        set
        {
            // Blank input clears the setting instead of storing whitespace, keeping Folder null
            // rather than blank; other values are stored trimmed.
            if (string.IsNullOrWhiteSpace(value)) Preferences.Default.Remove(FolderKey);
            else Preferences.Default.Set(FolderKey, value.Trim());
        }
    }

    /// <summary>
    /// All three conditions must hold; losing developer sign-in turns the feature off without
    /// touching the stored settings.
    /// </summary>
    public bool IsActive => IsAvailable && IsEnabled && Folder is not null;

    public Task LoadAsync() => _session.LoadAsync();

    public void Reset()
    {
        // Removing the keys, rather than writing defaults, returns both getters to their first-run
        // values.
        Preferences.Default.Remove(EnabledKey);
        Preferences.Default.Remove(FolderKey);
    }
}
