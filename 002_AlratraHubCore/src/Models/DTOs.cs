using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alratra.Hub.Core.Models
{
    public record GameDeveloper
    {
        public string Name { get; init; } = string.Empty;
        public string? Website { get; init; }
    }

    public record GameDeviceList
    {
        /// <summary>
        /// Null when the JSON omits the list, distinct from an empty array.
        /// </summary>
        public string[]? Required { get; init; }
        public string[]? Optional { get; init; }
    }

    public record GamePlayers
    {
        /// <summary>
        /// Min and Max get no range or ordering check here, so a manifest may give Min above Max or
        /// negative counts.
        /// </summary>
        public int Min { get; init; }
        public int Max { get; init; }
    }

    /// <summary>
    /// Non-null strings default to empty, so a missing field yields an empty string, not null;
    /// nullable members stay null when their JSON key is absent.
    /// </summary>
    public class GameManifest
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public string Entry { get; init; } = string.Empty;
        public string? Description { get; init; }
        public GameDeveloper? Developer { get; init; }
        public string? Icon { get; init; }
        public string? Cover { get; init; }
        public string? Orientation { get; init; }
        public GamePlayers? Players { get; init; }
        public GameDeviceList? Requirements { get; init; }
        public GameDeviceList? Inputs { get; init; }
    }

    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true)]
    [JsonSerializable(typeof(GameManifest))]
    public sealed partial class ManifestJsonContext : JsonSerializerContext { }
}
