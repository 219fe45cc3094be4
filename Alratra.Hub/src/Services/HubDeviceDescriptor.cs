using Alratra.Hub.Core.Store;
using Alratra.Hub.Services.Input;

namespace Alratra.Hub.Services;

/// <summary>
/// What the marketplace records about this device: a stable identifier minted once and kept in
/// preferences, plus whatever hardware facts the platform will give. The identifier is a random
/// GUID rather than the OS one on purpose - Android's ANDROID_ID resets on factory reset and
/// differs per signing key, so it cannot be counted on to mean "the same device" - and Apple
/// offers no per-app hardware identifier at all.
/// </summary>
public sealed class HubDeviceDescriptor : IDeviceDescriptor
{
    private const string IdKey = "alratra.device.id";

    private readonly GameInputService _input;
    private string? _id;

    public HubDeviceDescriptor(GameInputService input)
    {
        _input = input;
    }

    /// <summary>32 hex characters. Read once and memoized: the descriptor is asked for on every
    /// play-session sync and must not touch preferences each time.</summary>
    public string Id => _id ??= LoadOrCreateId();

    /// <summary>
    /// Falls back to a fixed name so the marketplace never gets a blank device name.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(DeviceInfo.Current.Name)
        ? "Alratra Hub"
        : DeviceInfo.Current.Name;

    /// <summary>
    /// Other platforms use their lowercase enum name; for Android the same spelling is written out.
    /// </summary>
    public string Platform => DeviceInfo.Current.Platform == DevicePlatform.Android
        ? "android"
        : DeviceInfo.Current.Platform.ToString().ToLowerInvariant();

    public string? Manufacturer => Clean(DeviceInfo.Current.Manufacturer);

    public string? Model => Clean(DeviceInfo.Current.Model);

    public string? OsVersion => Clean(DeviceInfo.Current.VersionString);

    public string? AppVersion => Clean(AppInfo.Current.VersionString);

    public int Controllers => _input.GamepadCount;

    private static string LoadOrCreateId()
    {
        var existing = Preferences.Default.Get(IdKey, string.Empty);
        // An empty GUID is treated like a missing value, so a corrupted stored all-zero id is
        // replaced instead of reused.
        if (Guid.TryParse(existing, out var guid) && guid != Guid.Empty)
            return guid.ToString("N");

        // Format "N" is 32 hex digits with no hyphens, matching the Id contract.
        var created = Guid.NewGuid().ToString("N");
        Preferences.Default.Set(IdKey, created);
        return created;
    }

    /// <summary>Platforms report "Unknown" rather than an empty value when they learn nothing.</summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) || value == "Unknown" ? null : value.Trim();
}
