using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Alratra.Contracts.Api;
using Alratra.Contracts.Packages;
using Alratra.Hub.Core.Models;
using Semver;

namespace Alratra.Hub.ViewModels;

/// <summary>
/// Presentation state for one game in the store — its install state, the input devices it
/// needs, and the helpers the card and detail page bind to. Wraps the wire record and the local
/// install record so the UI never reassembles game facts itself.
/// </summary>
public sealed partial class StoreGameViewModel : ObservableObject
{
    public StoreGameViewModel(GameSummaryDto game, InstalledGame? installed)
    {
        Game = game;
        Installed = installed;
        // Required devices come first, then optional ones, in the order the catalog lists them. A
        // device listed in both lists yields two badges.
        InputDevices =
        [
            .. ParseDevices(game.RequiredDevices, required: true)
                .Concat(ParseDevices(game.OptionalDevices, required: false))
                .Select(d => new InputDeviceBadge(d)),
        ];
        // Set after Installed, because ComputeState reads Installed; building it earlier would
        // always yield NotInstalled for an installed game.
        State = ComputeState();
    }

    public GameSummaryDto Game { get; }

    // ===== pass-through facts =====
    public string PackageId => Game.PackageId;
    public string Name => Game.Name;
    public string? Description => Game.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(Game.Description);
    public string? IconUrl => Game.IconUrl;
    public string? CoverUrl => Game.CoverUrl;
    public bool HasCover => !string.IsNullOrWhiteSpace(Game.CoverUrl);
    public bool ShowsInitial => !HasCover;
    /// <summary>
    /// Uses the first character after trimming, so " zed" gives "Z". A blank or whitespace-only
    /// name gives "?".
    /// </summary>
    public string Initial
        => !string.IsNullOrWhiteSpace(Game.Name)
            ? Game.Name.Trim()[..1].ToUpperInvariant() : "?";

    public string Developer => Game.DeveloperName;
    public string Size => FormatSize(Game.SizeBytes);
    public string VersionLabel => "v" + Game.Version;

    /// <summary>
    /// A single count reads "1 player" or "4 players", and a range reads "2–4 players". The
    /// equality check comes first so that 1–1 never renders as a range.
    /// </summary>
    public string Players
        => Game.PlayersMin == Game.PlayersMax
            ? (Game.PlayersMin == 1 ? "1 player" : $"{Game.PlayersMin} players")
            : $"{Game.PlayersMin}–{Game.PlayersMax} players";

    public string Categories => string.Join(" · ", Game.Categories.Select(Capitalize));

    /// <summary>
    /// The single genre caption the Store's cards and hero show — just the publisher's first
    /// category. Falls back to a neutral label for a game with no categories.
    /// </summary>
    public string Genre => Game.Categories.Length == 0 ? "Game" : Capitalize(Game.Categories[0]);

    /// <summary>
    /// N0 adds group separators in the current culture, so 12345 becomes "12,345 downloads" under
    /// en-US.
    /// </summary>
    public string Downloads
        => Game.DownloadCount == 1 ? "1 download" : $"{Game.DownloadCount:N0} downloads";

    /// <summary>
    /// Converted to local time before formatting, so a game published late in UTC can show the next
    /// day's date locally.
    /// </summary>
    public string Published => Game.PublishedAt.LocalDateTime.ToString("d MMM yyyy");

    public string AgeRating => string.IsNullOrWhiteSpace(Game.AgeRating)
        ? "UNRATED" : Game.AgeRating.ToUpperInvariant();

    /// <summary>
    /// Whether this is a recently-published game — what brands it NEW on the Store's cards.
    /// </summary>
    public bool IsNew { get; set; }

    /// <summary>Whether the game supports more than one player.</summary>
    public bool IsMultiplayer => Game.PlayersMax > 1;

    /// <summary>
    /// The card's second line — the game's genre (<see cref="Genre"/>) and its player count.
    /// </summary>
    public string CardMeta => Genre + "  ·  " + Players;

    /// <summary>The detail page's fact line — developer, genre, players — blank parts dropped.</summary>
    public string Facts
        => string.Join("  ·  ", new[] { Developer, Categories, Players }
            .Where(s => s.Length > 0));

    public IReadOnlyList<InputDeviceBadge> InputDevices { get; }

    // ===== install state =====

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionLabel), nameof(CanInstall), nameof(CanPlay),
        nameof(HasPrimaryAction), nameof(IsInstalling), nameof(StatusText), nameof(IsOnDevice),
        nameof(Badge), nameof(BadgeText), nameof(HasBadge))]
    public partial InstallState State { get; set; }

    /// <summary>
    /// Changing the local record affects CanPlay and the version text. State is not recomputed
    /// here, so callers that change Installed directly must also set State themselves, as
    /// MarkInstalled does.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InstalledVersion), nameof(CanPlay), nameof(HasPrimaryAction),
        nameof(ActionLabel), nameof(StatusText))]
    public partial InstalledGame? Installed { get; set; }

    public string? InstalledVersion => Installed?.Version;

    /// <summary>0–100 while downloading.</summary>
    [ObservableProperty] public partial double Progress { get; set; }

    /// <summary>Human-readable progress detail ("62%").</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    public partial string? ProgressText { get; set; }

    /// <summary>
    /// This is derived purely from State. Progress and ProgressText are not cleared here when an
    /// install ends other than through MarkInstalled.
    /// </summary>
    public bool IsInstalling => State == InstallState.Installing;

    /// <summary>Present on this device, whether up to date or with an update waiting.</summary>
    public bool IsOnDevice => State is InstallState.Installed or InstallState.UpdateAvailable;

    public bool CanInstall => State is InstallState.NotInstalled or InstallState.UpdateAvailable;
    /// <summary>
    /// An installed game whose local record cannot launch shows no Play action, and its label falls
    /// back to "Installed". An update-waiting game is never playable from here, because CanInstall
    /// takes precedence.
    /// </summary>
    public bool CanPlay => State == InstallState.Installed && (Installed?.CanLaunch ?? false);
    public bool HasPrimaryAction => CanInstall || CanPlay;

    /// <summary>
    /// The one status a card (and the hero) shows at a time — so a game that's both installed
    /// and carrying the NEW label never brands two corners. Installing, then an update waiting,
    /// then installed, and only a game that's none of those shows New.
    /// </summary>
    public StoreBadge Badge
        => State == InstallState.Installing ? StoreBadge.Installing
           : State == InstallState.UpdateAvailable ? StoreBadge.Update
           : State == InstallState.Installed ? StoreBadge.Installed
           : IsNew ? StoreBadge.New
           : StoreBadge.None;

    public bool HasBadge => Badge != StoreBadge.None;

    /// <summary>The card's corner label for its <see cref="Badge"/> — empty when it has none.</summary>
    public string BadgeText => Badge switch
    {
        StoreBadge.Installing => "INSTALLING",
        StoreBadge.Update => "UPDATE",
        StoreBadge.Installed => "INSTALLED",
        StoreBadge.New => "NEW",
        _ => string.Empty,
    };

    /// <summary>Label for the primary action button.</summary>
    public string ActionLabel => State switch
    {
        InstallState.Installed => CanPlay ? "Play" : "Installed",
        InstallState.UpdateAvailable => "Update to v" + Game.Version,
        InstallState.Installing => "Installing…",
        _ => "Install",
    };

    /// <summary>Detail-page status line ("Free · 6.2 MB", "Installed on this device", …).</summary>
    public string StatusText => State switch
    {
        InstallState.Installing => ProgressText ?? "Downloading…",
        InstallState.Installed => "Installed on this device · v" + InstalledVersion,
        InstallState.UpdateAvailable => $"Installed v{InstalledVersion} · v{Game.Version} is available",
        _ => "Free  ·  " + Size,
    };

    /// <summary>Marks the game as installed locally and refreshes the derived state.</summary>
    public void MarkInstalled(InstalledGame installed)
    {
        Installed = installed;
        // Progress and its text are cleared so a later install starts from zero and the status
        // line does not keep showing the previous download's percentage.
        Progress = 0;
        ProgressText = null;
        // Recomputed last, after Installed is replaced, so the state compares the catalog version
        // against the new local version. Setting State also raises change notifications for every
        // label and badge that depends on it.
        State = ComputeState();
    }

    /// <summary>
    /// An update is offered only when both versions parse as semantic versions and the catalog's is
    /// strictly newer. If either fails to parse, or the local copy is equal or newer, the game
    /// counts as Installed, so a malformed version never shows an update button.
    /// </summary>
    private InstallState ComputeState()
    {
        if (Installed is null) return InstallState.NotInstalled;
        return SemVersion.TryParse(Game.Version, out var latest)
            && SemVersion.TryParse(Installed.Version, out var local)
            && latest.ComparePrecedenceTo(local) > 0
                ? InstallState.UpdateAvailable
                : InstallState.Installed;
    }

    private static IEnumerable<GameInputDevice> ParseDevices(IEnumerable<string> names, bool required)
    {
        foreach (var name in names)
        {
            // Matching ignores case, and "gamepad" and "controller" both map to Controller.
            // Unknown names are silently dropped rather than failing the whole card.
            var device = name.ToLowerInvariant() switch
            {
                "touch" => InputDevice.Touch,
                "gamepad" or "controller" => InputDevice.Controller,
                "mouse" => InputDevice.Mouse,
                "keyboard" => InputDevice.Keyboard,
                _ => (InputDevice?)null,
            };
            if (device is not null) yield return new GameInputDevice(device.Value, required);
        }
    }

    /// <summary>
    /// Only the first character is upper-cased, and the rest is kept as given, so "co-op" becomes
    /// "Co-op". An empty string is returned unchanged.
    /// </summary>
    public static string Capitalize(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Uses binary units with at most one decimal place. For example, 1536 gives "1.5 KB" and
    /// 6500000 gives "6.2 MB". Anything 1024 MB or larger still reads in MB, since there is no GB
    /// step.
    /// </summary>
    public static string FormatSize(long bytes)
        => bytes < 1024 ? $"{bytes} B"
            : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB"
            : $"{bytes / 1024.0 / 1024.0:0.#} MB";
}

/// <summary>
/// A named band of store tiles — "Featured", "New", and one per category — with a caption
/// shown beside its title.
/// </summary>
public sealed class StoreRow
{
    public StoreRow(string title, string caption, bool isGridLine = false)
    {
        Title = title;
        Caption = caption;
        IsGridLine = isGridLine;
    }

    public string Title { get; }

    public string Caption { get; }

    /// <summary>Whether the row shows a header — false for an untitled row.</summary>
    public bool HasHeader => Title.Length > 0;

    /// <summary>True: render as an auto-sizing grid instead of a scrolling carousel.</summary>
    public bool IsGridLine { get; }

    /// <summary>
    /// Starts empty. Tiles are added after construction, and each tile keeps a back-reference to
    /// this row through StoreTile.Row.
    /// </summary>
    public ObservableCollection<StoreTile> Items { get; } = [];
}

/// <summary>
/// One cell in a <see cref="StoreRow"/> — a <see cref="StoreGameViewModel"/> together with the
/// row it sits in and its own selection state.
/// </summary>
public sealed partial class StoreTile : ObservableObject
{
    public StoreTile(StoreRow row, StoreGameViewModel game)
    {
        Row = row;
        Game = game;
    }

    public StoreRow Row { get; }
    public StoreGameViewModel Game { get; }

    /// <summary>Whether this tile holds the Library's keyboard/gamepad focus.</summary>
    [ObservableProperty] public partial bool IsSelected { get; set; }
}

/// <summary>
/// One page of the Library's spotlight carousel: a featured game with its own caption — e.g.
/// "FEATURED" or "NEW" — and whether it is the page currently shown.
/// </summary>
public sealed partial class SpotlightItem : ObservableObject
{
    public SpotlightItem(StoreGameViewModel game, string eyebrow)
    {
        Game = game;
        Eyebrow = eyebrow;
    }

    /// <summary>The game this spotlight page presents — featured or new.</summary>
    public StoreGameViewModel Game { get; }

    /// <summary>The page's leading caption, e.g. "FEATURED".</summary>
    public string Eyebrow { get; }

    /// <summary>Whether this page is the one the spotlight is showing.</summary>
    [ObservableProperty] public partial bool IsCurrent { get; set; }
}

/// <summary>
/// One value-chip in the Library's filter bar: a category filter, the leading "All" chip, or the
/// trailing sort-cycle chip, whose <see cref="Label"/> names the current sort. Holds its
/// active/focused state so the filter track can mark the current choice.
/// </summary>
public sealed partial class FilterChip : ObservableObject
{
    /// <summary>
    /// A null category with isSort false marks the leading "All" chip. Label is observable, so the
    /// sort chip can be renamed in place as the sort cycles.
    /// </summary>
    public FilterChip(string? category, string label, bool isSort = false)
    {
        Category = category;
        IsSort = isSort;
        Label = label;
    }

    /// <summary>A catalog category name, or null for the leading "All" chip.</summary>
    public string? Category { get; }

    /// <summary>True for the trailing sort-cycle chip — distinct from the category chips it joins.</summary>
    public bool IsSort { get; }

    /// <summary>Text the chip displays — a category, "All", or the current sort's name.</summary>
    [ObservableProperty] public partial string Label { get; set; }

    [ObservableProperty] public partial bool IsActive { get; set; }

    /// <summary>Whether this chip currently holds the Library's keyboard or mouse focus ring.</summary>
    [ObservableProperty] public partial bool IsFocused { get; set; }
}
