using System.Reflection;

namespace Alratra.Hub.Services.Input;

/// <summary>
/// The host's half of the Alratra SDK: the script is embedded in the Hub assembly
/// and served to cartridges from a fixed path.
/// </summary>
public static class AlratraSdk
{
    /// <summary>The path a cartridge loads the SDK from, the same on every platform.</summary>
    public const string RequestPath = "/__alratra/alratra-sdk.js";

    /// <summary>
    /// Must match the manifest name the SDK script is embedded under, or the first read of Source
    /// throws.
    /// </summary>
    private const string ResourceName = "Alratra/alratra-sdk.js";

    /// <summary>
    /// Read once on first use and kept for the life of the process; a missing resource throws on
    /// each attempt.
    /// </summary>
    private static readonly Lazy<string> LazySource = new(() =>
    {
        using var stream = typeof(AlratraSdk).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The SDK resource {ResourceName} is missing from the Hub assembly.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    public static string Source => LazySource.Value;
}
