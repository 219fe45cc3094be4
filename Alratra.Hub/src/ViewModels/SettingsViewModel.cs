using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Services;

namespace Alratra.Hub.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly DeviceResetService resets;
    private readonly ProfileStore profiles;
    private readonly IGameLibrary library;
    private readonly DeveloperMode developerMode;
    private readonly AppUpdater updater;
    private readonly ILogger<SettingsViewModel> logger;

    public SettingsViewModel(
        DeviceResetService resets,
        ProfileStore profiles,
        IGameLibrary library,
        DeveloperMode developerMode,
        AppUpdater updater,
        ILogger<SettingsViewModel> logger)
    {
        this.resets = resets;
        this.profiles = profiles;
        this.library = library;
        this.developerMode = developerMode;
        this.updater = updater;
        this.logger = logger;
    }

    /// <summary>
    /// Falls back to "Player" when there is no current profile or its name is null.
    /// </summary>
    public string ProfileName => profiles.Current?.Name ?? "Player";
    public string ProfileFolder => profiles.CurrentFolder ?? string.Empty;
    public string GamesRoot => library.GamesRoot;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(GamesLabel))]
    public partial int GameCount { get; set; }

    /// <summary>
    /// Exactly 1 reads "1 game installed". Any other count, including 0, uses the plural, e.g. "0
    /// games installed".
    /// </summary>
    public string GamesLabel => GameCount == 1 ? "1 game installed" : $"{GameCount} games installed";

    /// <summary>
    /// Every long-running command is gated on IsBusy, so setting it re-evaluates all four
    /// CanExecute states at once.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeleteAllGamesCommand), nameof(DeleteEverythingCommand), nameof(CheckForUpdatesCommand), nameof(InstallUpdateCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    // What the last action did.
    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    // What the Developer feature shows here: its availability, its on/off
    // switch, and its folder. Developed games otherwise appear in the library
    // among the installed ones, in a row of their own.
    public bool IsDeveloperAvailable => developerMode.IsAvailable;
    public bool IsDeveloperEnabled => developerMode.IsEnabled;
    public string DeveloperModeLabel => developerMode.IsEnabled ? "Developer mode: On" : "Developer mode: Off";
    public string DeveloperFolderLabel => developerMode.Folder ?? "No folder chosen yet";

    // What this build is, and what it runs on.
    public string AppVersion => updater.CurrentVersion;
    public string PlatformLabel => $"{Microsoft.Maui.Devices.DeviceInfo.Current.Platform} {Microsoft.Maui.Devices.DeviceInfo.Current.VersionString}";
    public bool CanSelfUpdate => updater.CanSelfUpdate;

    // Set by a check that finds a newer version, cleared by the next check or a failed install.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsUpdateAvailable), nameof(InstallUpdateLabel)), NotifyCanExecuteChangedFor(nameof(InstallUpdateCommand))]
    public partial string? AvailableVersion { get; set; }

    public bool IsUpdateAvailable => AvailableVersion is not null;
    /// <summary>
    /// Only meaningful while IsUpdateAvailable is true. With AvailableVersion null, it reads
    /// "Update to  and restart".
    /// </summary>
    public string InstallUpdateLabel => "Update to " + AvailableVersion + " and restart";

    // What the last update check said, in words.
    [ObservableProperty]
    public partial string? UpdateStatus { get; set; }

    // The interface sounds, and the graphics level, both read back once for
    // their label rather than being bound directly: the value lives in static
    // state that does not notify.
    public string SoundsLabel => UiSounds.IsEnabled ? "Navigation sounds: On" : "Navigation sounds: Off";

    public void ToggleSounds()
    {
        UiSounds.IsEnabled = !UiSounds.IsEnabled;
        OnPropertyChanged(nameof(SoundsLabel));
    }

    public string GraphicsLabel => $"Graphics quality: {GraphicsQuality.Current}";

    // Said in place: the level means little without knowing what it buys, and
    // the text is honest about when the change takes.
    public string GraphicsDescription => GraphicsQuality.Describe(GraphicsQuality.Current) + " Applies the next time a game starts.";

    public void CycleGraphics()
    {
        // Goes Low → Medium → High → Low. Any other value also goes back to Low.
        GraphicsQuality.Current = GraphicsQuality.Current switch
        {
            GraphicsLevel.Low => GraphicsLevel.Medium,
            GraphicsLevel.Medium => GraphicsLevel.High,
            _ => GraphicsLevel.Low
        };
        OnPropertyChanged(nameof(GraphicsLabel));
        OnPropertyChanged(nameof(GraphicsDescription));
    }

    public void ToggleDeveloperMode()
    {
        // Label and status are worked out from the new value, so with no folder set, turning the
        // mode on asks for one.
        developerMode.IsEnabled = !developerMode.IsEnabled;
        StatusMessage = developerMode.IsEnabled
            ? developerMode.Folder is null
                ? "Developer mode is on. Choose the folder that holds your games in development."
                : "Developer mode is on. Your games in development show in their own row of the library."
            : "Developer mode is off. The library shows installed games only.";
        NotifyDeveloperChanged();
    }

    public void SetDeveloperFolder(string folder)
    {
        // The path is stored as given. Nothing here checks that it exists or what it contains.
        developerMode.Folder = folder;
        ErrorMessage = null;
        StatusMessage = "Developer folder set. Each game goes in <id>/<version>/ with its manifest.json, as installed games.";
        NotifyDeveloperChanged();
    }

    /// <summary>
    /// The developer properties wrap a separate object that raises no change notifications of its
    /// own, so every related label has to be raised by hand after each change.
    /// </summary>
    private void NotifyDeveloperChanged()
    {
        OnPropertyChanged(nameof(IsDeveloperAvailable));
        OnPropertyChanged(nameof(IsDeveloperEnabled));
        OnPropertyChanged(nameof(DeveloperModeLabel));
        OnPropertyChanged(nameof(DeveloperFolderLabel));
    }

    // Raised after everything on the device has been erased, for the host to
    // carry on with.
    public event EventHandler? EverythingErased;

    // Rereads the library, the profile, developer mode and the update status.
    public async Task RefreshAsync()
    {
        try
        {
            IReadOnlyList<Core.Models.InstalledGame> games = await library.GetInstalledGamesAsync();
            GameCount = games.Count;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not read the game library from {Root}", library.GamesRoot);
            // A library that cannot be read shows as zero games instead of failing the refresh.
            // The profile, developer mode and update status are still reread.
            GameCount = 0;
        }

        OnPropertyChanged(nameof(ProfileName));
        OnPropertyChanged(nameof(ProfileFolder));

        await developerMode.LoadAsync();
        NotifyDeveloperChanged();

        // Only fills an empty status, so a message from an update check made earlier in this
        // session is kept when the screen refreshes again.
        UpdateStatus ??= updater.CanSelfUpdate
            ? "Alratra checks for updates every time it starts."
            : "Updates for this device come with a new install of the Hub.";
    }

    /// <summary>
    /// Both erase commands share this check, so neither can start while an update check, an install
    /// or another erase is running.
    /// </summary>
    private bool CanErase() => !IsBusy;

    /// <summary>
    /// CanSelfUpdate is read each time this is evaluated, but nothing here raises CanExecuteChanged
    /// when it changes. The command only picks up a change when IsBusy changes.
    /// </summary>
    private bool CanCheckForUpdates() => !IsBusy && updater.CanSelfUpdate;
    private bool CanInstallUpdate() => !IsBusy && AvailableVersion is not null;

    // Checks the release feed and says what it found, without installing
    // anything: the player decides when the Hub restarts.
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdatesAsync()
    {
        IsBusy = true;
        // Cleared before the check so the install command stays disabled while checking and after
        // any result other than Available.
        AvailableVersion = null;
        UpdateStatus = "Checking for updates…";
        try
        {
            var check = await updater.CheckAsync();
            UpdateStatus = check.Status switch
            {
                AppUpdateStatus.Available => "Version " + check.Version + " is available.",
                AppUpdateStatus.UpToDate => "Alratra is up to date.",
                AppUpdateStatus.NotInstalled => "This is a development build. Only an installed Hub can update itself.",
                AppUpdateStatus.Unsupported => "Updates for this device come with a new install of the Hub.",
                _ => "Could not reach the update server. Check the connection and try again.",
            };
            if (check.Status == AppUpdateStatus.Available)
            {
                AvailableVersion = check.Version;
            }
        }
        finally
        {
            // Reset in finally so an exception thrown by CheckAsync still re-enables the commands.
            // The exception itself is not caught here, so UpdateStatus keeps "Checking for
            // updates…".
            IsBusy = false;
        }
    }

    // Downloads the update, reporting progress, and restarts into it.
    [RelayCommand(CanExecute = nameof(CanInstallUpdate))]
    private async Task InstallUpdateAsync()
    {
        IsBusy = true;
        UpdateStatus = "Downloading version " + AvailableVersion + "…";
        try
        {
            // Progress<T> posts each report to the context it was created on, so UpdateStatus is
            // set there. A report that arrives after the call returns can overwrite "Restarting…"
            // or the failure text.
            var progress = new Progress<int>(percent => UpdateStatus = $"Downloading version {AvailableVersion}… {percent}%");
            var restarting = await updater.DownloadAndRestartAsync(progress);
            // False means nothing was installed and the Hub keeps running. Clearing
            // AvailableVersion disables the install command until a new check finds the version
            // again.
            if (!restarting)
            {
                // Got as far as the check and no further: offer the retry.
                AvailableVersion = null;
                UpdateStatus = "The update could not be installed. Check for updates to try again.";
            }
            else
            {
                UpdateStatus = "Restarting…";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Every game, in place; the profile and sign-in stay. Says what happened,
    // naming any game that could not be removed.
    [RelayCommand(CanExecute = nameof(CanErase))]
    private async Task DeleteAllGamesAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            IReadOnlyList<string> failed = await resets.DeleteAllGamesAsync();
            // Refreshes before reporting so the game count matches what is left on disk, including
            // any games that could not be removed. RefreshAsync does not overwrite the status or
            // error set below.
            await RefreshAsync();
            if (failed.Count == 0)
            {
                StatusMessage = "All games were removed. You can install them again from the Store.";
            }
            else
            {
                // failed holds the names of the games that stayed on disk. It is joined as given,
                // so an empty name would show up as an empty entry in the list.
                ErrorMessage = "Could not remove " + string.Join(", ", failed) + ". Close anything that is using their files and try again.";
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Deleting all games failed");
            ErrorMessage = "Could not delete the games: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // The whole device. Raises EverythingErased on success for the host to
    // carry on with.
    [RelayCommand(CanExecute = nameof(CanErase))]
    private async Task DeleteEverythingAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await resets.DeleteEverythingAsync();
            // Only raised when the erase completes without throwing. Handlers run before IsBusy is
            // cleared, so the commands stay disabled while the host reacts. An exception from a
            // handler lands in the catch below and is reported as a failed erase.
            EverythingErased?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Erasing all user data and games failed");
            ErrorMessage = "Could not erase everything: " + ex.Message + ". Restart the Hub and try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
