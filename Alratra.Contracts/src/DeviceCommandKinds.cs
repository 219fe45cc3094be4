namespace Alratra.Contracts.Api;

/// <summary>
/// Well-known device command kinds.
/// </summary>
public static class DeviceCommandKinds
{
    /// <summary>
    /// Devices and the service must compare these exact lowercase strings, so renaming a value
    /// breaks commands already sent.
    /// </summary>
    public const string Install = "install";
    public const string Uninstall = "uninstall";
    public const string Launch = "launch";
    public const string Stop = "stop";
}
