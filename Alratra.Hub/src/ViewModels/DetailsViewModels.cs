using CommunityToolkit.Mvvm.ComponentModel;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Services;

namespace Alratra.Hub.ViewModels;

public partial class GameTileViewModel : ObservableObject
{
  public GameTileViewModel(InstalledGame game, DevGame? dev = null)
  {
    Game = game;
    // The inspector explains how to fix whatever is wrong. There are two
    // things: either the Developers directory could not be read at all, or
    // the installed Store copy of this game wins.
    Problem = dev?.Problem;
    // Both stay null for a game without development data, so such a card is never blocked by
    // either.
    Conflict = dev?.Conflict;
    // A blank or whitespace-only name shows "?"; otherwise the first character after trimming,
    // upper-cased without culture, e.g. " zelda" gives "Z". Trimming first keeps leading spaces
    // from producing an empty-looking initial.
    Initial = string.IsNullOrWhiteSpace(game.Name)
        ? "?"
        : game.Name.Trim()[..1].ToUpperInvariant();
    IconPath = game.IconPath;
    CoverPath = game.CoverPath;
    // Badges are built once here; the card's device list does not follow later changes to the
    // game's devices.
    InputDevices = [.. game.InputDevices.Select(d => new InputDeviceBadge(d))];
  }

  public InstalledGame Game { get; }
  public bool IsDevelopment => Game.IsDevelopment;

  /// <summary>Set when the Developers directory could not be read at all. The card still shows —
  /// the inspector says what to adjust and where.</summary>
  public string? Problem { get; }

  /// <summary>The Store install that already owns the package's families and so wins over
  /// this development build.</summary>
  public InstalledGame? Conflict { get; }

  /// <summary>Whether the card is blocked, either by a problem or by a conflict.</summary>
  public bool IsBlocked => Problem != null || Conflict != null;

  /// <summary>Publishing is offered for development builds, also while a Store copy conflicts;
  /// only a build whose directory could not be read withholds it.</summary>
  public bool CanPublish => IsDevelopment && Problem == null;

  /// <summary>Whether the card can launch at all: the game must be launchable and nothing
  /// may block it.</summary>
  public bool CanLaunch => Game.CanLaunch && !IsBlocked;

  /// <summary>The inspector's explanation of why the card is disabled, or null when it isn't.</summary>
  public string? BlockedText => Conflict != null
      ? $"You have a conflict: {Conflict.Name} (v{Conflict.Version}) is installed from the Store, and the Store version always comes first. Uninstall it from this device to test your development build."
      : Problem;

  public string Name => Game.Name;
  public string Initial { get; }
  public string? IconPath { get; }
  public string? CoverPath { get; }
  public bool HasCover => CoverPath != null;
  public bool HasIcon => IconPath != null;
  /// <summary>
  /// The initial is the last resort: a cover or an icon, either one, hides it.
  /// </summary>
  public bool ShowsInitial => !HasCover && !HasIcon;
  public string Description => Game.Description;
  public IReadOnlyList<InputDeviceBadge> InputDevices { get; }
  public bool HasDescription => !string.IsNullOrWhiteSpace(Game.Description);
  /// <summary>
  /// A missing developer name drops the separator, giving "v1.2" rather than "  ·  v1.2";
  /// development builds append their marker either way.
  /// </summary>
  public string Subtitle =>
      (string.IsNullOrEmpty(Game.DeveloperName) ? $"v{Game.Version}" : $"{Game.DeveloperName}  ·  v{Game.Version}")
      + (IsDevelopment ? "  ·  In development" : string.Empty);

  /// <summary>Whether this card's inspector is the one open.</summary>
  [ObservableProperty] private bool isSelected;

  /// <summary>The newer version found for this game, or null when it is current.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(HasUpdate), nameof(UpdateLabel), nameof(StatusText))]
  private string? availableVersion;

  /// <summary>Set while this game's update is downloading and installing.</summary>
  /// <remarks>The change of <see cref="HasUpdate"/> is raised from <see cref="OnIsUpdatingChanged"/>.</remarks>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(StatusText))]
  private bool isUpdating;

  /// <summary>The download's completed fraction.</summary>
  [ObservableProperty] private double progress;

  /// <summary>What the inspector's status line says while the update is running.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(StatusText))]
  private string? progressText;

  /// <summary>An update is available and none is running.</summary>
  public bool HasUpdate => AvailableVersion != null && !IsUpdating;
  /// <summary>
  /// Reads "Update to v2.1" when version "2.1" is found, and the plain "Update" otherwise.
  /// </summary>
  public string UpdateLabel => AvailableVersion != null ? "Update to v" + AvailableVersion : "Update";

  /// <summary>The inspector's status line for the selected card: the blocked explanation when
  /// there is one, otherwise live progress while an update runs, otherwise the available
  /// version, otherwise nothing.</summary>
  public string StatusText =>
      BlockedText ??
      (IsUpdating ? ProgressText ?? "Updating…"
       : AvailableVersion is { } v ? "Version " + v + " is available in the marketplace."
       : string.Empty);

  /// <summary>
  /// HasUpdate depends on IsUpdating too, so its change is raised here; without it the update
  /// button would stay visible or hidden while an update starts or ends.
  /// </summary>
  partial void OnIsUpdatingChanged(bool value) => OnPropertyChanged(nameof(HasUpdate));
}

/// <summary>
/// One row of a device list: a badge and the device's name.
/// </summary>
public sealed record DeviceRow(string Badge, string Name);

/// <summary>One line of the live input log — the source, what it reported, and whether it was a press.</summary>
public sealed record InputLogEntry(string Source, string Text, bool IsPress);

public sealed class InputDeviceBadge
{
  /// <summary>
  /// One converter serves every badge, so building a card's badges does not allocate a converter
  /// per device.
  /// </summary>
  private static readonly Microsoft.Maui.Controls.Shapes.PathGeometryConverter GeometryConverter = new();

  public InputDeviceBadge(GameInputDevice device)
  {
    _device = device;
    // The converter is shared and the result is cast without a null check, so every device value
    // must map to path data that parses; an unknown device falls back to an empty string.
    Icon = (Microsoft.Maui.Controls.Shapes.Geometry)GeometryConverter.ConvertFromInvariantString(IconData(_device.Device))!;
  }

  private readonly GameInputDevice _device;
  public bool IsRequired => _device.IsRequired;
  public Microsoft.Maui.Controls.Shapes.Geometry Icon { get; }
  public string Description => $"{DeviceName(_device.Device)} ({(_device.IsRequired ? "required" : "supported")})";

  /// <summary>
  /// Values without a case fall back to the enum's own name, so a newly added device still gets
  /// readable text.
  /// </summary>
  private static string DeviceName(InputDevice device) => device switch
  {
    InputDevice.Touch => "Touch",
    InputDevice.Controller => "Controller",
    InputDevice.Mouse => "Mouse",
    InputDevice.Keyboard => "Keyboard",
    _ => device.ToString()
  };

  /// <summary>
  /// Each path is drawn on a 24 by 24 grid; segments such as "H6.01" are near-zero lines that
  /// render as dots when stroked with round caps.
  /// </summary>
  private static string IconData(InputDevice device) => device switch
  {
    InputDevice.Touch => "M18,11 V10 A2,2 0 0 0 14,10 V11 M14,10 V9 A2,2 0 0 0 10,9 V10 M10,9.5 V4 A2,2 0 0 0 6,4 V14 M18,11 A2,2 0 1 1 22,11 V14 A8,8 0 0 1 14,22 H12 C9.2,22 7.5,21.14 6.01,19.66 L2.41,16.06 A2,2 0 0 1 5.24,13.23 L7,15",
    InputDevice.Controller => "M6,7 H18 A4,4 0 0 1 21.9,10.1 L22.9,15.9 A2.6,2.6 0 0 1 18.4,18.1 L16,15.5 H8 L5.6,18.1 A2.6,2.6 0 0 1 1.1,15.9 L2.1,10.1 A4,4 0 0 1 6,7 Z M6,11.5 H10 M8,9.5 V13.5 M15,12.5 H15.01 M18,10.5 H18.01",
    InputDevice.Mouse => "M12,2 A6,6 0 0 1 18,8 V16 A6,6 0 0 1 6,16 V8 A6,6 0 0 1 12,2 Z M12,6 V10",
    InputDevice.Keyboard => "M4,5 H20 A2,2 0 0 1 22,7 V17 A2,2 0 0 1 20,19 H4 A2,2 0 0 1 2,17 V7 A2,2 0 0 1 4,5 Z M6,9 H6.01 M10,9 H10.01 M14,9 H14.01 M18,9 H18.01 M6,12.5 H6.01 M10,12.5 H10.01 M14,12.5 H14.01 M18,12.5 H18.01 M8,15.5 H16",
    _ => string.Empty
  };
}
