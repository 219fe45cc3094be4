// Essentials for this machine, installed by the host that stands in for the Windows App SDK head
// (Alratra.Hub/src/WinUI/Program.cs). On plain net10.0 the Maui Essentials APIs throw until an
// implementation is set; their SetCurrent/SetDefault members are internal, so they are called by
// reflection here.
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Alratra.Host;

/// <summary>Installs the Essentials implementations and the main-loop dispatcher.</summary>
public static class MachineEssentials
{
    /// <summary>
    /// Points FileSystem, Preferences, SecureStorage, DeviceInfo, AppInfo, Launcher, MainThread and
    /// the dispatcher provider at this machine, the data folder and the main loop.
    /// </summary>
    public static void Install(string dataDir, Assembly appAssembly, MainLoop loop, TextWriter log)
    {
        Directory.CreateDirectory(dataDir);

        SetField(typeof(FileSystem), "currentImplementation", new HostFileSystem(dataDir));
        Call(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(dataDir, "preferences.json")));
        Call(typeof(SecureStorage), "SetDefault", new HostSecureStorage(Path.Combine(dataDir, "securestorage.json")));
        Call(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Call(typeof(AppInfo), "SetCurrent", new HostAppInfo(appAssembly, log));
        Call(typeof(Launcher), "SetDefault", new HostLauncher(log));
        Call(typeof(MainThread), "SetCustomImplementation",
            new Func<bool>(() => loop.IsCurrent), new Action<Action>(loop.Post));
        DispatcherProvider.SetCurrent(new MainLoopDispatcherProvider(loop));
    }

    private static void Call(Type type, string name, params object[] args)
    {
        var method = type.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(type.FullName, name);
        method.Invoke(null, args);
    }

    private static void SetField(Type type, string name, object value)
    {
        var field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(type.FullName, name);
        field.SetValue(null, value);
    }
}

/// <summary>App data and cache under the data folder; app package files beside the host.</summary>
public sealed class HostFileSystem : IFileSystem
{
    public HostFileSystem(string dataDir)
    {
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(dataDir, "appdata")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
    }

    public string CacheDirectory { get; }

    public string AppDataDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename)
    {
        var path = PackagePath(filename);
        if (!File.Exists(path)) throw new FileNotFoundException($"No app package file '{filename}'.", path);
        return Task.FromResult<Stream>(File.OpenRead(path));
    }

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));

    private static string PackagePath(string filename)
    {
        ArgumentNullException.ThrowIfNull(filename);
        return Path.Combine(AppContext.BaseDirectory, filename.Replace('\\', Path.DirectorySeparatorChar));
    }
}

/// <summary>Preferences kept in a JSON file in the data folder, one section per shared name.</summary>
public sealed class HostPreferences(string path) : IPreferences
{
    private static readonly Type[] Supported =
        [typeof(string), typeof(int), typeof(bool), typeof(long), typeof(double), typeof(float), typeof(DateTime), typeof(DateTimeOffset)];

    private readonly JsonFileStore<Dictionary<string, string>> _store = new(path);

    public bool ContainsKey(string key, string? sharedName = null) =>
        _store.Read(all => all.TryGetValue(Section(sharedName), out var section) && section.ContainsKey(key));

    public void Remove(string key, string? sharedName = null) =>
        _store.Write(all => all.TryGetValue(Section(sharedName), out var section) && section.Remove(key));

    public void Clear(string? sharedName = null) => _store.Write(all => all.Remove(Section(sharedName)));

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        Check(typeof(T));
        if (value is null)
        {
            Remove(key, sharedName);
            return;
        }

        string text = value switch
        {
            DateTime dateTime => dateTime.ToBinary().ToString(CultureInfo.InvariantCulture),
            DateTimeOffset offset => offset.ToString("O", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
        _store.Write(all =>
        {
            var name = Section(sharedName);
            if (!all.TryGetValue(name, out var section)) all[name] = section = [];
            section[key] = text;
            return true;
        });
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        Check(typeof(T));
        string? text = _store.Read(all =>
            all.TryGetValue(Section(sharedName), out var section) && section.TryGetValue(key, out var v) ? v : null);
        if (text is null) return defaultValue;

        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            object value = type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return (T)value;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return defaultValue;
        }
    }

    private static string Section(string? sharedName) => sharedName ?? "";

    private static void Check(Type type)
    {
        if (!Supported.Contains(Nullable.GetUnderlyingType(type) ?? type))
            throw new NotSupportedException($"Value type '{type}' is not supported by Preferences.");
    }
}

/// <summary>Secure storage kept in a JSON file in the data folder, readable by the user only.</summary>
public sealed class HostSecureStorage(string path) : ISecureStorage
{
    /// <summary>
    /// Values sit in the JSON file as plain text and are not encrypted as MAUI's SecureStorage
    /// encrypts them; the only guard is the user-only file mode that JsonFileStore sets on systems
    /// other than Windows, so on Windows the file keeps its default permissions.
    /// </summary>
    private readonly JsonFileStore<string> _store = new(path);

    public Task<string?> GetAsync(string key) =>
        Task.FromResult(_store.Read(all => all.TryGetValue(key, out var value) ? value : null));

    public Task SetAsync(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        _store.Write(all => { all[key] = value; return true; });
        return Task.CompletedTask;
    }

    public bool Remove(string key) => _store.Write(all => all.Remove(key));

    public void RemoveAll() => _store.Write(all => { all.Clear(); return true; });
}

/// <summary>This machine: its name, OS version and (where Linux tells) maker and model.</summary>
public sealed class HostDeviceInfo : IDeviceInfo
{
    /// <summary>
    /// On Windows and macOS, or wherever the DMI files can't be read, Model and Manufacturer are
    /// empty strings, unlike MAUI on Windows, which reports the system's product name and maker.
    /// </summary>
    public string Model { get; } = Dmi("product_name");

    public string Manufacturer { get; } = Dmi("sys_vendor");

    public string Name => Environment.MachineName;

    public string VersionString => Version.ToString();

    public Version Version => Environment.OSVersion.Version;

    public DevicePlatform Platform { get; } =
        OperatingSystem.IsWindows() ? DevicePlatform.WinUI
        : OperatingSystem.IsMacOS() ? DevicePlatform.macOS
        : DevicePlatform.Create(OperatingSystem.IsLinux() ? "Linux" : RuntimeInformation.OSDescription);

    public DeviceIdiom Idiom => DeviceIdiom.Desktop;

    public DeviceType DeviceType => DeviceType.Physical;

    private static string Dmi(string name)
    {
        try { return File.ReadAllText(Path.Combine("/sys/class/dmi/id", name)).Trim(); }
        catch (Exception) { return ""; }
    }
}

/// <summary>The app's name and version, from the app assembly.</summary>
public sealed class HostAppInfo(Assembly app, TextWriter log) : IAppInfo
{
    private readonly AssemblyName _name = app.GetName();

    public string PackageName => _name.Name ?? "";

    public string Name => app.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? PackageName;

    public string VersionString =>
        app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? Version.ToString(3);

    public Version Version => _name.Version ?? new Version(1, 0);

    public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Fixed at Unspecified, unlike MAUI, which reports the system's light or dark theme.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Unspecified;

    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

    /// <summary>
    /// Fixed at left-to-right, unlike MAUI, which follows the current culture's text direction.
    /// </summary>
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    /// <summary>
    /// Only writes a log line, where MAUI opens the app's settings page.
    /// </summary>
    public void ShowSettingsUI() => log.WriteLine("app info: show settings");
}

/// <summary>Opens nothing: logs the address it was asked to open, and answers that it did.</summary>
public sealed class HostLauncher(TextWriter log) : ILauncher
{
    /// <summary>
    /// Answers true for any address without asking the system, unlike MAUI, which checks whether
    /// some app can handle it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    /// <summary>
    /// Both OpenAsync overloads return true with nothing opened, while MAUI hands the address or
    /// file to the system.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri)
    {
        log.WriteLine($"launcher: open {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        log.WriteLine($"launcher: open file {request.File?.FullPath}");
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

/// <summary>A string-keyed map saved as a JSON file after every change.</summary>
internal sealed class JsonFileStore<TValue>
{
    private readonly string _path;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, TValue> _values;

    public JsonFileStore(string path)
    {
        _path = path;
        _values = File.Exists(path)
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, TValue>>(File.ReadAllText(path)) ?? []
            : [];
    }

    public TResult Read<TResult>(Func<Dictionary<string, TValue>, TResult> read)
    {
        lock (_gate) return read(_values);
    }

    /// <summary>Applies a change; the file is saved when it returns true.</summary>
    public bool Write(Func<Dictionary<string, TValue>, bool> change)
    {
        lock (_gate)
        {
            if (!change(_values)) return false;
            var temp = _path + ".tmp";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(_values));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, _path, overwrite: true);
            return true;
        }
    }
}
