namespace Alratra.Hub.Core.Store;

/// <summary>
/// What this box is, for the store.
/// </summary>
public interface IDeviceDescriptor
{
    /// <summary>The device's identifier.</summary>
    string Id { get; }

    /// <summary>The device's display name.</summary>
    string Name { get; }

    /// <summary>The host's platform tag.</summary>
    string Platform { get; }

    /// <summary>The hardware manufacturer; null where the operating system reports none.</summary>
    string? Manufacturer { get; }

    /// <summary>The hardware model; null where the operating system reports none.</summary>
    string? Model { get; }

    /// <summary>The operating system's version, where known.</summary>
    string? OsVersion { get; }

    /// <summary>The version of the running app.</summary>
    string AppVersion { get; }

    /// <summary>How many players this box has seats for.</summary>
    int Controllers { get; }
}
