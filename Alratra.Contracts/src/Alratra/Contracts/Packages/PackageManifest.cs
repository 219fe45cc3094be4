namespace Alratra.Contracts.Packages;

using System.Text.Json.Serialization;

/// <summary>
/// The manifest is the metadata contract a developer ships in/with their package and the catalog that
/// makes the game installable.
/// </summary>
public sealed class PackageManifest
{
    /// <summary>
    /// Maps the JSON "$schema" key, which is not a valid C# identifier; validation ignores it.
    /// </summary>
    [JsonPropertyName("$schema")] public string? Schema { get; set; }

    /// <summary>Required. Reverse-domain style identifier, e.g. dev.studio.mygame.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Required. Display name shown in the store and the library.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Required. SemVer version of this game build.</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>Required. Relative path to the game's entry HTML file inside the package.</summary>
    public string Entry { get; set; } = "index.html";

    /// <summary>SDK version the build was compiled against.</summary>
    public string? SdkVersion { get; set; }

    /// <summary>
    /// No description limit is enforced here; validation caps it at 4000 characters.
    /// </summary>
    public string? Description { get; set; }
    /// <summary>
    /// Not checked by validation, so the developer name and website may be anything.
    /// </summary>
    public ManifestDeveloper? Developer { get; set; }

    /// <summary>Required. Relative path to a 512x512 PNG within the package.</summary>
    public string? Icon { get; set; }

    /// <summary>Required. Relative path to a 1920x1080 JPG within the package.</summary>
    public string? Cover { get; set; }

    /// <summary>Optional display preference: "landscape" or "portrait". Omit to allow both.</summary>
    public string? Orientation { get; set; }

    /// <summary>Required. Devices the game MUST have. e.g. { "required": ["controller", "mouse"], "optional": [] }.
    /// Valid values: touch, controller, mouse, keyboard.</summary>
    public ManifestDeviceList? Requirements { get; set; }

    /// <summary>Optional list of which devices the game can accept input from.</summary>
    public ManifestDeviceList? Inputs { get; set; }

    /// <summary>Optional. Default { min: 1, max: 1 } (single-device).</summary>
    public ManifestPlayers? Players { get; set; }

    /// <summary>Optional. Required if the camera is used (motion games). mode: none | pose | hands | pose+hands.</summary>
    public ManifestCamera? Camera { get; set; }

    /// <summary>Optional. Absolute https URLs the game is allowed to contact.</summary>
    public string[]? Network { get; set; }

    /// <summary>Optional. everyone | everyone10 | teen | mature.</summary>
    public string? AgeRating { get; set; }

    /// <summary>Optional. Discovery buckets: action, adventure, arcade, board, card, casual, educational,
    /// family, fitness, music, party, pinball, platformer, puzzle, racing, rhythm, shooter, simulation,
    /// sports, strategy, trivia.</summary>
    public string[]? Categories { get; set; }

    /// <summary>Optional. Languages the game ships translations for (BCP-47 tags).</summary>
    public string[]? Languages { get; set; }
}

public sealed class ManifestDeveloper
{
    public string Name { get; set; } = string.Empty;
    public string? Website { get; set; }
}

/// <summary>
/// Values must come from the allowed set of whichever field uses this list, and no value may appear
/// in both arrays.
/// </summary>
public sealed class ManifestDeviceList
{
    public string[]? Required { get; set; }
    public string[]? Optional { get; set; }
}

/// <summary>Single-device is min=max=1.</summary>
public sealed class ManifestPlayers
{
    /// <summary>
    /// These defaults apply only when a players object is present; omitting the object skips the
    /// player check entirely.
    /// </summary>
    public int Min { get; set; } = 1;
    public int Max { get; set; } = 1;
}

public sealed class ManifestCamera
{
    public string? Mode { get; set; }
    /// <summary>
    /// Validation does not check this value.
    /// </summary>
    public int? MaxHands { get; set; }
}
