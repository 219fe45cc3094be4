/*
 * Checks a PackageManifest and returns every problem as a readable message instead of stopping at
 * the first one, so an empty list means the manifest passed. Validate walks the fields in turn. It
 * hands device lists to ValidateDeviceList, file paths to IsSafeRelativePath and the id to a
 * generated regex. The allowed values sit in static ordinal sets and the category list, and the
 * device sets and category list also supply the "Allowed:" text of the error messages.
 */
namespace Alratra.Contracts.Packages;

using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

/// <summary>Client-side validation of a package manifest.</summary>
public static partial class ManifestRules
{
    /// <summary>
    /// Devices checks 'requirements' and InputModes checks 'inputs'. Comparison is ordinal, so
    /// "Touch" is rejected.
    /// </summary>
    public static readonly IReadOnlySet<string> Devices = new HashSet<string>(StringComparer.Ordinal) { "touch", "controller", "mouse", "keyboard" };
    public static readonly IReadOnlySet<string> InputModes = new HashSet<string>(StringComparer.Ordinal) { "touch", "gamepad", "controller", "mouse", "keyboard", "pose", "hands", "body" };
    public static readonly IReadOnlySet<string> Orientations = new HashSet<string>(StringComparer.Ordinal) { "landscape", "portrait" };
    public static readonly IReadOnlySet<string> AgeRatings = new HashSet<string>(StringComparer.Ordinal) { "everyone", "everyone10", "teen", "mature" };
    public static readonly IReadOnlySet<string> CameraModes = new HashSet<string>(StringComparer.Ordinal) { "none", "pose", "hands", "pose+hands" };

    /// <summary>
    /// The order here sets the order of the allowed list in the unknown-category message.
    /// </summary>
    public static readonly IReadOnlyList<string> Categories =
    [
        "action","adventure","arcade","board","card","casual","educational","family","fitness",
        "music","party","pinball","platformer","puzzle","racing","rhythm","shooter","simulation","sports","strategy","trivia"
    ];

    public const int MaxNameLength = 80;
    public const int MaxDescriptionLength = 4000;
    public const int MaxPlayers = 8;

    public static IReadOnlyList<string> Validate(PackageManifest m)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(m.Id)) errors.Add("'id' is required.");
        else if (!IsValidId(m.Id)) errors.Add("'id' must be reverse-domain style: lowercase letters, digits, dots and dashes, with at least one dot (e.g. dev.studio.mygame).");

        if (string.IsNullOrWhiteSpace(m.Name)) errors.Add("'name' is required.");
        else if (m.Name.Trim().Length > MaxNameLength) errors.Add($"'name' must be at most {MaxNameLength} characters.");

        if (string.IsNullOrWhiteSpace(m.Version)) errors.Add("'version' is required.");
        else if (!SemVersion.TryParse(m.Version, out _)) errors.Add("'version' must be a SemVer version such as 1.0.0.");

        if (string.IsNullOrWhiteSpace(m.Entry)) errors.Add("'entry' must name the entry HTML file (default index.html).");
        else if (!IsSafeRelativePath(m.Entry)) errors.Add("'entry' must be a relative path inside the package.");

        // Unlike the name, the description is measured untrimmed, and a null description passes.
        if (m.Description is { Length: > MaxDescriptionLength }) errors.Add($"'description' must be at most {MaxDescriptionLength} characters.");

        // Visual assets are user-chosen files inside the package; they may live under any directory.
        if (string.IsNullOrWhiteSpace(m.Icon)) errors.Add("'icon' is required (512x512 PNG).");
        else if (!IsSafeRelativePath(m.Icon)) errors.Add("'icon' must be a relative path inside the package.");

        if (string.IsNullOrWhiteSpace(m.Cover)) errors.Add("'cover' is required (1920x1080 JPG).");
        else if (!IsSafeRelativePath(m.Cover)) errors.Add("'cover' must be a relative path inside the package.");

        if (m.Orientation is not null && !Orientations.Contains(m.Orientation))
            errors.Add("'orientation' must be landscape or portrait, or be omitted.");

        // Requirements must be present and must name at least one device, while inputs below may
        // be absent or empty.
        if (m.Requirements is null) errors.Add("'requirements' is required: { \"required\": [...], \"optional\": [...] } with touch, controller, mouse, keyboard.");
        else ValidateDeviceList(m.Requirements, "requirements", Devices, errors, atLeastOne: true);
        if (m.Inputs is not null) ValidateDeviceList(m.Inputs, "inputs", InputModes, errors, atLeastOne: false);

        // A null players block is skipped. For example, min 2 with max 1 fails, and so do min 1
        // with max 9.
        if (m.Players is { } p && (p.Min < 1 || p.Max < p.Min || p.Max > MaxPlayers))
            errors.Add($"'players' must satisfy 1 <= min <= max <= {MaxPlayers}.");

        // This check is skipped when the camera block or its mode is null.
        if (m.Camera?.Mode is { } cm && !CameraModes.Contains(cm))
            errors.Add("'camera.mode' must be one of none, pose, hands, pose+hands.");

        if (m.AgeRating is not null && !AgeRatings.Contains(m.AgeRating))
            errors.Add("'ageRating' must be one of everyone, everyone10, teen, mature.");

        // Each unknown category adds its own message, so a repeated bad value is reported once per
        // occurrence.
        foreach (var c in m.Categories ?? [])
            if (!Categories.Contains(c, StringComparer.Ordinal))
                errors.Add($"'categories' contains an unknown category '{c}'. Allowed: {string.Join(", ", Categories)}.");

        // The network list must be absolute https URLs.
        foreach (var n in m.Network ?? [])
            if (!Uri.TryCreate(n, UriKind.Absolute, out var uri) || uri.Scheme != "https")
                errors.Add($"'network' entries must be absolute https URLs ('{n}').");

        return errors;
    }

    private static void ValidateDeviceList(ManifestDeviceList list, string field, IReadOnlySet<string> allowed, List<string> errors, bool atLeastOne)
    {
        // Null arrays count as empty, so an absent side adds nothing to the checks below.
        var required = list.Required ?? [];
        var optional = list.Optional ?? [];

        foreach (var d in required.Concat(optional))
            if (!allowed.Contains(d))
                errors.Add($"'{field}' contains an unknown value '{d}'. Allowed: {string.Join(", ", allowed)}.");

        // Intersect yields distinct values, so "mouse" listed twice on each side is named only
        // once.
        var both = required.Intersect(optional).ToArray();
        if (both.Length > 0) errors.Add($"'{field}' lists {string.Join(", ", both)} as both required and optional.");

        // For example, required null and optional empty gives 0 + 0, which is an error when
        // atLeastOne is set.
        if (atLeastOne && (required.Length + optional.Length) == 0)
            errors.Add($"'{field}' must list at least one device across required and optional.");
    }

    /// <summary>
    /// The first segment allows only lowercase letters and digits, with no dash. At least one
    /// dotted segment must follow, and those may contain dashes. So "dev.studio.my-game" matches,
    /// while "mygame", "my-dev.game" and "dev..x" do not.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9]+(?:\.[a-z0-9-]+)+$")]
    private static partial Regex IdPattern();

    /// <summary>
    /// Validate rules out null and whitespace before calling this.
    /// </summary>
    public static bool IsValidId(string id) => IdPattern().IsMatch(id);

    /// <summary>True when the path is relative, stays inside the package, and has no backslash tricks.</summary>
    public static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 260) return false;
        // Backslashes become slashes so that Windows-style separators are split and checked like
        // any other.
        var normalized = path.Replace('\\', '/');
        // A leading slash, any colon (which covers drive letters and URI schemes) and NUL are all
        // rejected.
        if (normalized.StartsWith('/') || normalized.Contains(':') || normalized.Contains('\0')) return false;

        // Doubled or trailing slashes give empty segments, so "a//b" and "a/" fail. Rejecting "."
        // and ".." makes "../x" fail, while "assets/icon.png" passes.
        return normalized.Split('/').All(s => s.Length > 0 && s is not "." and not "..");
    }
}
