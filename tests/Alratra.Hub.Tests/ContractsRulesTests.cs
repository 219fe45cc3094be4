/*
 * Pins down the manifest and gamer-tag rules by their exact error text. Valid builds a manifest
 * with no errors, and each test changes one or more fields through Apply, runs
 * ManifestRules.Validate and matches the returned messages by prefix. Validate returns a list of
 * every error rather than stopping at the first one, so the count of messages matters as much as
 * their wording. Separate theories call ManifestRules.IsSafeRelativePath and UserNameRules
 * directly, without a manifest.
 */
using Alratra.Contracts.Api;
using Alratra.Contracts.Packages;

namespace Alratra.Hub.Tests;

public class ContractsRulesTests
{
    /// <summary>
    /// Entry is left at its PackageManifest default here, and Valid_manifest_has_no_errors shows
    /// that default passes; the missing-fields test sets Entry to an empty string for that reason.
    /// </summary>
    private static PackageManifest Valid() => new()
    {
        Id = "dev.studio.my-game",
        Name = "My Game",
        Version = "1.2.3",
        Icon = "img/icon.png",
        Cover = "img/cover.jpg",
        Requirements = new ManifestDeviceList { Required = ["controller"], Optional = ["keyboard"] },
    };

    [Fact]
    public void Valid_manifest_has_no_errors()
    {
        Assert.Empty(ManifestRules.Validate(Valid()));
    }

    [Fact]
    public void Validate_collects_every_missing_field_rather_than_stopping_at_the_first()
    {
        // Only Entry is set, and to empty, so id, name, version, entry, icon, cover and
        // requirements each fail once, giving exactly seven errors, each starting with its quoted
        // field name.
        var errors = ManifestRules.Validate(new PackageManifest { Entry = "" });

        foreach (var field in new[] { "'id'", "'name'", "'version'", "'entry'", "'icon'", "'cover'", "'requirements'" })
            Assert.Contains(errors, e => e.StartsWith(field));
        Assert.Equal(7, errors.Count);
    }

    /// <summary>
    /// Each row changes one field and expects exactly one error, so a rule must not report the same
    /// fault twice. For example, requirements null reads as missing, while an empty string becomes
    /// an empty Required array through Apply and fails with "must list at least one device". For
    /// players, 1-9 fails while 1-8 passes at the next theory.
    /// </summary>
    [Theory]
    [InlineData("id", "mygame", "'id' must be reverse-domain")]
    [InlineData("id", "Dev.studio.game", "'id' must be reverse-domain")]
    [InlineData("id", "dev-x.game", "'id' must be reverse-domain")]
    [InlineData("name", "   ", "'name' is required")]
    [InlineData("version", "1.0", "'version' must be a SemVer")]
    [InlineData("entry", "../index.html", "'entry' must be a relative path")]
    [InlineData("icon", "../../icon.png", "'icon' must be a relative path")]
    [InlineData("icon", "", "'icon' is required")]
    [InlineData("cover", "C:/cover.jpg", "'cover' must be a relative path")]
    [InlineData("orientation", "Landscape", "'orientation'")]
    [InlineData("requirements", null, "'requirements' is required")]
    [InlineData("requirements", "joystick", "'requirements' contains an unknown value 'joystick'")]
    [InlineData("requirements", "", "'requirements' must list at least one device")]
    [InlineData("inputs", "wheel", "'inputs' contains an unknown value 'wheel'")]
    [InlineData("players", "0-1", "'players'")]
    [InlineData("players", "3-2", "'players'")]
    [InlineData("players", "1-9", "'players'")]
    [InlineData("camera", "face", "'camera.mode'")]
    [InlineData("ageRating", "Teen", "'ageRating'")]
    [InlineData("categories", "Action", "'categories' contains an unknown category 'Action'")]
    [InlineData("network", "http://api.example.com", "'network' entries must be absolute https URLs")]
    public void A_single_bad_field_gives_exactly_its_error(string field, string? value, string expected)
    {
        var m = Valid();
        Apply(m, field, value);

        var error = Assert.Single(ManifestRules.Validate(m));
        Assert.StartsWith(expected, error);
    }

    /// <summary>
    /// Boundary values that must pass: an empty inputs list, players 1-8, a repeated category, a
    /// path under an https URL and a SemVer with both prerelease and build parts. Apply always sets
    /// MaxHands to 99, and this null-mode row passing, with the single 'camera.mode' error for
    /// "face", shows that value raises no error of its own.
    /// </summary>
    [Theory]
    [InlineData("inputs", "")]
    [InlineData("inputs", "gamepad,pose")]
    [InlineData("players", "1-8")]
    [InlineData("camera", null)]
    [InlineData("categories", "puzzle,puzzle")]
    [InlineData("network", "https://api.example.com/v1")]
    [InlineData("version", "2.0.0-beta.1+build5")]
    public void Edge_values_the_rules_allow_pass(string field, string? value)
    {
        var m = Valid();
        Apply(m, field, value);

        Assert.Empty(ManifestRules.Validate(m));
    }

    [Fact]
    public void Name_is_measured_trimmed_and_description_untrimmed()
    {
        var m = Valid();
        // 80 letters with two spaces on each side is 84 characters, yet it passes because the name
        // is trimmed before it is measured. A description of 4000 spaces also passes.
        m.Name = "  " + new string('n', ManifestRules.MaxNameLength) + "  ";
        m.Description = new string(' ', ManifestRules.MaxDescriptionLength);
        Assert.Empty(ManifestRules.Validate(m));

        // One character over each limit, 81 and 4001, gives one error for each field and nothing
        // else.
        m.Name = new string('n', ManifestRules.MaxNameLength + 1);
        m.Description = new string('d', ManifestRules.MaxDescriptionLength + 1);

        var errors = ManifestRules.Validate(m);

        Assert.Equal(2, errors.Count);
        Assert.Contains(errors, e => e.StartsWith("'name' must be at most 80"));
        Assert.Contains(errors, e => e.StartsWith("'description' must be at most 4000"));
    }

    [Fact]
    public void Each_unknown_category_and_an_overlap_are_reported_separately()
    {
        var m = Valid();
        // "Puzzle" is reported while "puzzle" passes in the edge theory, so category matching is
        // case-sensitive; "nope" and "Puzzle" make the two 'categories' errors.
        m.Categories = ["nope", "action", "Puzzle"];
        // vr is unknown in both lists, which gives two errors, and the overlap of mouse and vr is
        // reported once with both names. That makes 2 + 2 + 1 = 5 errors in all.
        m.Requirements = new ManifestDeviceList { Required = ["mouse", "vr"], Optional = ["mouse", "vr"] };

        var errors = ManifestRules.Validate(m);

        Assert.Equal(2, errors.Count(e => e.StartsWith("'categories'")));
        Assert.Equal(2, errors.Count(e => e.Contains("unknown value 'vr'")));
        Assert.Single(errors, e => e == "'requirements' lists mouse, vr as both required and optional.");
        Assert.Equal(5, errors.Count);
    }

    /// <summary>
    /// Rejected paths include empty ones, a parent segment anywhere, a leading "./", backslash
    /// forms, rooted and drive paths, an empty segment, a trailing slash and an embedded NUL.
    /// </summary>
    [Theory]
    [InlineData("index.html", true)]
    [InlineData("img/icon.png", true)]
    [InlineData("", false)]
    [InlineData("../x", false)]
    [InlineData("img/../../x", false)]
    [InlineData("./index.html", false)]
    [InlineData("..\\x", false)]
    [InlineData("\\abs", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("C:/x", false)]
    [InlineData("a//b", false)]
    [InlineData("dir/", false)]
    [InlineData("a\0b", false)]
    public void IsSafeRelativePath_keeps_paths_inside_the_package(string path, bool safe)
    {
        Assert.Equal(safe, ManifestRules.IsSafeRelativePath(path));
    }

    /// <summary>
    /// The limit is inclusive: a path of 260 characters passes and one of 261 fails.
    /// </summary>
    [Theory]
    [InlineData(260, true)]
    [InlineData(261, false)]
    public void IsSafeRelativePath_caps_length_at_260(int length, bool safe)
    {
        Assert.Equal(safe, ManifestRules.IsSafeRelativePath(new string('a', length)));
    }

    /// <summary>
    /// Only null or empty gives "Enter a gamer tag."; three spaces have a valid length and fail on
    /// the character rule. The rejection of "Zoë123" shows that a non-ASCII letter does not count
    /// as a letter. The bounds are 3 and 16 characters.
    /// </summary>
    [Theory]
    [InlineData(null, "Enter a gamer tag.")]
    [InlineData("", "Enter a gamer tag.")]
    [InlineData("ab", "Use at least 3 characters.")]
    [InlineData("abcdefghijklmnopq", "Use at most 16 characters.")]
    [InlineData("ab cd", "Use letters and numbers only, with no spaces or symbols.")]
    [InlineData("Zoë123", "Use letters and numbers only, with no spaces or symbols.")]
    [InlineData("   ", "Use letters and numbers only, with no spaces or symbols.")]
    [InlineData("abc", null)]
    [InlineData("Player1", null)]
    [InlineData("ABCDEFGHIJ123456", null)]
    public void UserName_GetError_and_IsValid_agree(string? userName, string? expected)
    {
        Assert.Equal(expected, UserNameRules.GetError(userName));
        // IsValid must be true exactly when GetError returns null.
        Assert.Equal(expected is null, UserNameRules.IsValid(userName));
    }

    /// <summary>Sets one field; list fields take a comma-separated value, players takes "min-max".</summary>
    private static void Apply(PackageManifest m, string field, string? value)
    {
        // A null or empty value gives an empty list. Otherwise the value is split on commas with
        // no trimming, so "puzzle,puzzle" yields two entries.
        string[] List() => string.IsNullOrEmpty(value) ? [] : value.Split(',');
        switch (field)
        {
            case "id": m.Id = value!; break;
            case "name": m.Name = value!; break;
            case "version": m.Version = value!; break;
            case "entry": m.Entry = value!; break;
            case "icon": m.Icon = value; break;
            case "cover": m.Cover = value; break;
            case "orientation": m.Orientation = value; break;
            case "requirements":
                // Null clears Requirements entirely, which is the "is required" case. Any other
                // value fills only Required, leaving Optional at its default.
                m.Requirements = value is null ? null : new ManifestDeviceList { Required = List() };
                break;
            case "inputs": m.Inputs = new ManifestDeviceList { Optional = List() }; break;
            case "players":
                // A players value must contain a '-' with a number on each side; a null or
                // malformed value throws here rather than producing a validation error.
                var p = value!.Split('-');
                m.Players = new ManifestPlayers { Min = int.Parse(p[0]), Max = int.Parse(p[1]) };
                break;
            case "camera": m.Camera = new ManifestCamera { Mode = value, MaxHands = 99 }; break;
            case "ageRating": m.AgeRating = value; break;
            case "categories": m.Categories = List(); break;
            case "network": m.Network = List(); break;
            // An unknown field name throws, so a misspelt row fails instead of silently testing
            // the valid manifest.
            default: throw new ArgumentException(field);
        }
    }
}
