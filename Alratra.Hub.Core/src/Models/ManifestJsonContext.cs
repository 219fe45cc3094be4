using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alratra.Hub.Core.Models
{
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true)]
    [JsonSerializable(typeof(GameManifest))]
    public sealed partial class ManifestJsonContext : JsonSerializerContext { }
}
