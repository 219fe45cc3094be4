using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Alratra.Contracts.Api;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Services;

namespace Alratra.Hub.ViewModels;

public partial class LibraryViewModel : ObservableObject
{
    private readonly IGameLibrary library;
    private readonly ProfileStore profiles;
    private readonly MarketplaceClient client;
    private readonly StoreInstaller storeInstaller;
    private readonly GameDataService gameData;
    private readonly DeveloperMode developerMode;
    private readonly DevGameScanner devScanner;
    private readonly DevGamePublisher devPublisher;
    private readonly ILogger<LibraryViewModel> logger;

    public LibraryViewModel(IGameLibrary library, ProfileStore profiles, MarketplaceClient client,
        StoreInstaller storeInstaller, GameDataService gameData, DeveloperMode developerMode,
        DevGameScanner devScanner, DevGamePublisher devPublisher, ILogger<LibraryViewModel> logger)
    {
        this.library = library;
        this.profiles = profiles;
        this.client = client;
        this.storeInstaller = storeInstaller;
        this.gameData = gameData;
        this.developerMode = developerMode;
        this.devScanner = devScanner;
        this.devPublisher = devPublisher;
        this.logger = logger;
    }

    /// <summary>The active profile's name, greeting the player by it.</summary>
    public string ProfileName => profiles.Current?.Name ?? string.Empty;

    /// <summary>The initial of <see cref="ProfileName"/>, for the avatar badge.</summary>
    public string ProfileInitial =>
        ProfileName.Length > 0 ? char.ToUpperInvariant(ProfileName[0]).ToString() : string.Empty;

    /// <summary>
    /// Compares the games behind the <i>Installed</i> row.
    /// </summary>
    /// <remarks>
    /// A development build of an installed game lives in its own row, so it has to be keyed by what
    /// makes a tile unique there too, not just by <see cref="InstalledGame.Id"/>.
    /// </remarks>
    private sealed class InstalledGameComparer : IEqualityComparer<InstalledGame>
    {
        public static readonly InstalledGameComparer Instance = new();

        public bool Equals(InstalledGame? x, InstalledGame? y) =>
            x == y || (x is not null && y is not null && x.Id == y.Id && x.Version == y.Version && x.InstallPath == y.InstallPath);

        public int GetHashCode(InstalledGame obj) => HashCode.Combine(obj.Id, obj.Version, obj.InstallPath);
    }

    public ObservableCollection<GameTileViewModel> Tiles { get; } = [];

    /// <summary>
    /// The <i>Development</i> row, with the builds found in the developer folder.
    /// </summary>
    public ObservableCollection<GameTileViewModel> DevTiles { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DevRowIsEmpty))]
    [NotifyPropertyChangedFor(nameof(DevRowHasTiles))]
    public partial bool ShowsDevRow { get; set; }

    // True when the row is on but the folder has nothing to show, so it gets a placeholder.
    public bool DevRowIsEmpty => ShowsDevRow && DevTiles.Count == 0;

    public bool DevRowHasTiles => DevTiles.Count > 0;

    public string DevFolder => developerMode.Folder;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(CountLabel))]
    [NotifyCanExecuteChangedFor(nameof(PlaySelectedCommand), nameof(UpdateSelectedCommand))]
    public partial GameTileViewModel? SelectedTile { get; set; }

    /// <summary>True when a tile is selected.</summary>
    public bool HasSelection => SelectedTile is not null;

    /// <summary>
    /// The position of <see cref="SelectedTile"/> in its row, e.g. <c>2 / 5</c>. Empty when nothing
    /// is selected.
    /// </summary>
    public string CountLabel => SelectedTile is null ? string.Empty : $"{RowOf(SelectedTile).IndexOf(SelectedTile) + 1} / {RowOf(SelectedTile).Count}";

    /// <summary>
    /// The row a tile is in, so any piece of code navigating the library can work out what it is
    /// moving from (and into).
    /// </summary>
    public ObservableCollection<GameTileViewModel> RowOf(GameTileViewModel tile) =>
        tile.IsDevelopment ? DevTiles : Tiles;

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    /// <summary>How many installed games have a newer version on the server.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdates))]
    [NotifyPropertyChangedFor(nameof(UpdatesLabel))]
    public partial int UpdateCount { get; set; }

    public bool HasUpdates => UpdateCount > 0;

    public string UpdatesLabel => UpdateCount == 1
        ? "1 update available"
        : $"{UpdateCount} updates available";

    public string GamesRoot => library.GamesRoot;

    /// <summary>
    /// The folder builds behind <see cref="DevTiles"/>, so a reload can tell whether they changed.
    /// </summary>
    private IReadOnlyList<DevGame> _devGames = [];

    private void OnSelectedTilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The Update command's enabled state depends on these two properties of the selected tile,
        // which change without the selection changing.
        if (e.PropertyName is nameof(GameTileViewModel.HasUpdate) or nameof(GameTileViewModel.IsUpdating))
            UpdateSelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Picking a tile updates which one is highlighted.
    /// </summary>
    partial void OnSelectedTileChanged(GameTileViewModel? oldValue, GameTileViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
            oldValue.PropertyChanged -= OnSelectedTilePropertyChanged;
        }
        if (newValue is not null)
        {
            newValue.IsSelected = true;
            newValue.PropertyChanged += OnSelectedTilePropertyChanged;
        }

        // A status message refers to the action just done, so moving to another tile drops it.
        StatusMessage = null;
    }

    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct)
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var games = await library.GetInstalledGamesAsync(ct);

            // Both rows are scanned before anything updates, because the developer folder is
            // scanned against the installed games.
            await developerMode.LoadAsync();
            ShowsDevRow = developerMode.IsActive;
            OnPropertyChanged(nameof(DevFolder));

            // With the row off, the scan is skipped and an empty list compared against the last
            // scan clears any development tiles still shown.
            var devGames = ShowsDevRow ? await LoadDevGamesAsync(games, ct) : [];

            // Tiles are compared by id, version and install path rather than by reference, so a
            // reload that reads the same games from disk keeps the existing tile view models and
            // their update marks, progress and selection.
            var libraryChanged = !Tiles.Select(t => t.Game).SequenceEqual(games, InstalledGameComparer.Instance);
            // DevGame uses its default equality here; when that is by reference, every fresh scan
            // counts as a change and the development row is rebuilt.
            var devRowChanged = !_devGames.SequenceEqual(devGames);

            if (libraryChanged || devRowChanged)
            {
                // The selection is handed back by game id, not by index, so a refresh that leaves
                // everything in place also leaves the same tile selected rather than whichever one
                // now sits at the old position.
                var previous = SelectedTile;
                var previousRow = previous is null ? Tiles : RowOf(previous);
                var position = previous is null ? 0 : previousRow.IndexOf(previous);
                // Clearing the selection before the rows are rebuilt unhooks the old tile's
                // PropertyChanged handler and clears its highlight, so no tile that is about to be
                // dropped stays subscribed.
                SelectedTile = null;

                if (libraryChanged)
                {
                    Tiles.Clear();
                    foreach (var game in games)
                        Tiles.Add(new GameTileViewModel(game));
                }

                if (devRowChanged)
                {
                    _devGames = devGames;
                    DevTiles.Clear();
                    foreach (var devGame in devGames)
                        DevTiles.Add(new GameTileViewModel(devGame.Game, devGame));
                }

                // Back onto the game that was selected, wherever it is now; failing that, onto
                // whatever held the same slot in the same row. A development selection whose row
                // emptied falls back to the <i>Installed</i> row.
                var preferred = previous?.IsDevelopment == true && DevTiles.Count > 0 ? DevTiles
                    : Tiles.Count > 0 ? Tiles : DevTiles;
                // A match by id can land on a different build of the same game if the row holds
                // several with one id; the first one found wins.
                var restored = preferred.FirstOrDefault(t => previous is not null && t.Game.Id == previous.Game.Id);
                restored ??= preferred.Count > 0
                    ? preferred[Math.Clamp(ReferenceEquals(preferred, previousRow) ? position : 0, 0, preferred.Count - 1)]
                    : null;
                SelectedTile = restored;
            }

            // These are raised by hand because DevTiles and SelectedTile's index change through
            // the collections, which the generated notifications don't cover.
            IsEmpty = Tiles.Count == 0 && DevTiles.Count == 0;
            OnPropertyChanged(nameof(DevRowIsEmpty));
            OnPropertyChanged(nameof(DevRowHasTiles));
            OnPropertyChanged(nameof(CountLabel));
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a refresh; the library keeps what it had.
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load installed games from {Root}", library.GamesRoot);
            ErrorMessage = "Could not read the game library.";
        }
        finally
        {
            IsLoading = false;
        }

        // The update check runs even after a failed or cancelled load, and is not awaited so the
        // library shows before the server answers. With a cancelled token it ends at once in its
        // own cancellation handler.
        _ = CheckUpdatesAsync(ct);
    }

    /// <remarks>The folder is read off the UI thread; an unreadable folder is reported and kept out.</remarks>
    private async Task<IReadOnlyList<DevGame>> LoadDevGamesAsync(IReadOnlyList<InstalledGame> production, CancellationToken ct)
    {
        try
        {
            // Task.Run keeps the scanner's synchronous part off the UI thread; a cancellation is
            // let through so LoadAsync's own handler keeps the library as it was.
            return await Task.Run(() => devScanner.ScanAsync(developerMode.Folder, production, ct), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Could not read the developer folder {Folder}", developerMode.Folder);
            return [];
        }
    }

    /// <summary>Asks the server for the latest version of each installed game and marks outdated tiles.</summary>
    public async Task CheckUpdatesAsync(CancellationToken ct = default)
    {
        // A snapshot of the tiles, so a reload replacing Tiles during the request doesn't change
        // the list being marked. Marks set on replaced tiles are not shown.
        var tiles = Tiles.ToList();
        if (tiles.Count == 0)
        {
            UpdateCount = 0;
            return;
        }

        try
        {
            await client.Session.LoadAsync();

            var response = await client.CheckUpdatesAsync(
                tiles.Select(t => new InstalledVersionDto(t.Game.Id, t.Game.Version)), ct);

            // Ids match case-insensitively, and a duplicate result for the same package keeps only
            // the first, so ToDictionary can't throw on repeated keys.
            var byId = response.Results
                .GroupBy(r => r.PackageId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Property sets and the update count are observable state, so they go on the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var count = 0;
                foreach (var tile in tiles)
                {
                    var match = byId.GetValueOrDefault(tile.Game.Id);
                    // A result that claims an update but carries no version counts as no update,
                    // and a game missing from the response is cleared, so stale marks don't
                    // survive a check.
                    tile.AvailableVersion = match is { HasUpdate: true, LatestVersion: not null }
                        ? match.LatestVersion
                        : null;
                    if (tile.AvailableVersion is not null)
                        count++;
                }

                UpdateCount = count;
                UpdateSelectedCommand.NotifyCanExecuteChanged();
            });
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a refresh or shutdown; the next load asks again.
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Update check against {Server} failed; the library works offline", client.Session.ServerUrl);
        }
    }

    /// <summary>
    /// Moves the selection by <paramref name="delta"/> tiles, within the current row. Returns whether
    /// the selection actually moved, so the page knows whether to scroll to it.
    /// </summary>
    /// <remarks>
    /// The two rows aren't one list: the selection stops at the end of the row it's in, and moves
    /// between them only through <see cref="SelectRow"/>.
    /// </remarks>
    public bool MoveSelection(int delta)
    {
        var row = SelectedTile is null ? Tiles : RowOf(SelectedTile);
        if (row.Count == 0)
            return false;

        // With nothing selected the first tile is chosen whatever the delta. Clamping stops at the
        // row's ends instead of wrapping, e.g. delta −1 on index 0 stays at 0 and returns false.
        var index = SelectedTile is null ? 0 : row.IndexOf(SelectedTile) + delta;
        index = Math.Clamp(index, 0, row.Count - 1);
        if (ReferenceEquals(row[index], SelectedTile))
            return false;

        SelectedTile = row[index];
        return true;
    }

    /// <summary>
    /// Puts the selection in the <i>Installed</i> or the <i>Development</i> row, at the position the
    /// current selection has in its own row. Returns <see langword="false"/> when the row is
    /// empty.
    /// </summary>
    public bool SelectRow(bool development)
    {
        var row = development ? DevTiles : Tiles;
        if (row.Count == 0)
            return false;

        var current = SelectedTile;
        // Already in the requested row: true without moving, so the caller can still treat it as a
        // success.
        if (current is not null && ReferenceEquals(RowOf(current), row))
            return true;

        // The index in the other row is reused so switching rows keeps roughly the same column; a
        // longer source row is clamped to the last tile.
        var position = current is null ? 0 : RowOf(current).IndexOf(current);
        SelectedTile = row[Math.Clamp(position, 0, row.Count - 1)];
        return true;
    }

    /// <summary>Selects a tile, or launches the already-selected one (a second tap on it).</summary>
    [RelayCommand]
    private async Task SelectAsync(GameTileViewModel tile)
    {
        if (!ReferenceEquals(tile, SelectedTile))
            SelectedTile = tile;
        else if (PlaySelectedCommand.CanExecute(null))
            await PlaySelectedCommand.ExecuteAsync(null);
    }

    [RelayCommand(CanExecute = nameof(CanPlaySelected))]
    private async Task PlaySelectedAsync()
    {
        var game = SelectedTile?.Game;
        if (game is null) return;

        ErrorMessage = null;
        try
        {
            await Shell.Current.GoToAsync("game", new ShellNavigationQueryParameters
            {
                ["game"] = game,
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to launch {Id} from {Path}", game.Id, game.InstallPath);
            ErrorMessage = $"Could not start {game.Name}.";
        }
    }

    /// <summary>
    /// A tile being updated can't start, because its files are being replaced.
    /// </summary>
    private bool CanPlaySelected() => SelectedTile?.CanLaunch == true && SelectedTile?.IsUpdating != true;

    private bool CanUpdateSelected() => SelectedTile is { HasUpdate: true, IsUpdating: false };

    /// <summary>
    /// Downloads and activates the newer version of the selected game.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdateSelected))]
    private async Task UpdateSelectedAsync()
    {
        var tile = SelectedTile;
        // Re-checked because the command can be invoked after the selection changed between
        // CanExecute and execution.
        if (tile is not { HasUpdate: true }) return;

        await client.Session.LoadAsync();
        // Updates need a signed-in session; without one the sign-in page opens and nothing is
        // marked as updating.
        if (!client.Session.IsSignedIn)
        {
            await OpenSignInAsync();
            return;
        }

        ErrorMessage = null;
        tile.IsUpdating = true;
        tile.Progress = 0;
        tile.ProgressText = "Fetching details…";
        PlaySelectedCommand.NotifyCanExecuteChanged();

        try
        {
            // Progress reports are moved onto the main thread because the installer may report
            // from a background thread and these are observable properties.
            var progress = new Progress<InstallProgress>(p => MainThread.BeginInvokeOnMainThread(() =>
            {
                tile.Progress = p.Fraction;
                tile.ProgressText = p.Text;
            }));

            var installed = await storeInstaller.InstallLatestAsync(tile.Game.Id, progress);
            logger.LogInformation("Updated {Id} to {Version}", installed.Id, installed.Version);

            // Cleared before the reload so the tile no longer offers an update even if the reload
            // keeps this tile.
            tile.AvailableVersion = null;
            tile.IsUpdating = false;
            await LoadCommand.ExecuteAsync(null);
            // Set after the reload because LoadAsync's selection restore clears StatusMessage
            // through OnSelectedTileChanged.
            StatusMessage = $"{installed.Name} was updated to v{installed.Version}.";
        }
        catch (MarketplaceException mex)
        {
            tile.IsUpdating = false;
            tile.ProgressText = null;
            ErrorMessage = mex.Message;
            // An expired or rejected sign-in sends the player to sign in again, keeping the error
            // message visible.
            if (mex.Status == HttpStatusCode.Unauthorized)
                await OpenSignInAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Update of {Id} failed", tile.Game.Id);
            tile.IsUpdating = false;
            tile.ProgressText = null;
            ErrorMessage = $"Could not update {tile.Name}: {ex.Message}";
        }
        finally
        {
            PlaySelectedCommand.NotifyCanExecuteChanged();
            UpdateSelectedCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Removes a game from this machine after the user has confirmed it, and reloads the library.
    /// </summary>
    /// <returns>Whether anything was removed, so the caller can close a page for the deleted game.</returns>
    public async Task<bool> UninstallAsync(GameTileViewModel tile)
    {
        ErrorMessage = null;

        try
        {
            // Uninstall runs on a worker thread since it deletes files; false means files were in
            // use and nothing was reloaded.
            var removed = await Task.Run(() => gameData.Uninstall(tile.Game));
            if (!removed)
            {
                ErrorMessage = $"Could not remove {tile.Name}. Close anything that is using its files and try again.";
                return false;
            }

            await LoadCommand.ExecuteAsync(null);
            StatusMessage = $"{tile.Name} was uninstalled. You can install it again from the Store.";
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Uninstall of {Id} failed", tile.Game.Id);
            ErrorMessage = $"Could not uninstall {tile.Name}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Removes the Store build behind a development tile after the user has confirmed it, so the
    /// folder copy can start. The folder's own files are never touched.
    /// </summary>
    public async Task<bool> UninstallStoreVersionAsync(GameTileViewModel devTile)
    {
        var store = devTile.Conflict;
        // Only a development tile that collides with an installed Store copy has something to
        // remove.
        if (store is null) return false;

        ErrorMessage = null;

        try
        {
            if (!await Task.Run(() => gameData.Uninstall(store)))
            {
                ErrorMessage = $"Could not remove the Store version of {store.Name}. Close anything that is using its files and try again.";
                return false;
            }

            // This reloads the whole library, so the development row is scanned again without the
            // Store build.
            await LoadCommand.ExecuteAsync(null);
            StatusMessage = $"The Store version of {store.Name} was uninstalled. Your development build can start now.";
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Uninstall of the Store version of {Id} failed", store.Id);
            ErrorMessage = $"Could not uninstall the Store version of {store.Name}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Deletes the selected game's local saved data after confirmation.
    /// </summary>
    /// <returns>Whether anything was deleted, so the caller can refresh the open game page.</returns>
    public async Task<bool> ClearSavedDataAsync(GameTileViewModel tile)
    {
        ErrorMessage = null;

        try
        {
            await gameData.ClearSavedDataAsync(tile.Game);
            StatusMessage = $"Saved data of {tile.Name} was deleted.";
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Clearing the saved data of {Id} failed", tile.Game.Id);
            ErrorMessage = $"Could not delete the saved data of {tile.Name}: {ex.Message}";
            return false;
        }
    }

    /// <summary>True while a Development-mode build is being packaged and uploaded.</summary>
    [ObservableProperty]
    public partial bool IsPublishing { get; set; }

    /// <summary>The server a signed-in player would publish to; its portal links to games are built from it.</summary>
    public string MarketplaceServer => client.Session.ServerUrl;

    /// <summary>
    /// The trailing slash is trimmed so a server URL with or without one yields a single slash, and
    /// the package id is escaped as one path segment.
    /// </summary>
    public string DeveloperPortalUrl(string packageId) =>
        $"{client.Session.ServerUrl.TrimEnd('/')}/developer/games/{Uri.EscapeDataString(packageId)}";

    /// <summary>
    /// Packages a Development-mode folder game and uploads it to the server the signed-in player's
    /// profile points at.
    /// </summary>
    /// <remarks>
    /// The caller is responsible for the signed-in check and for showing the details of a
    /// rejection; this returns a <see cref="PublishOutcome"/> and only sets short status and error
    /// messages.
    /// </remarks>
    public async Task<PublishOutcome> PublishAsync(GameTileViewModel tile, bool submitForReview)
    {
        if (!tile.CanPublish)
            return PublishOutcome.Failed($"{tile.Name} can't be published until its folder is fixed.", tile.Problem is null ? [] : [tile.Problem]);

        // One upload at a time; the flag is set on the UI thread before the first await, so a
        // second call during an upload is refused.
        if (IsPublishing)
            return PublishOutcome.Failed("Another upload is still running. Wait for it to finish.");

        IsPublishing = true;
        ErrorMessage = null;
        StatusMessage = $"Uploading {tile.Name} v{tile.Game.Version} to the marketplace…";

        try
        {
            var result = await devPublisher.PublishAsync(tile.Game, submitForReview);

            StatusMessage = submitForReview
                ? $"{tile.Name} v{result.Version} was uploaded and is waiting for review."
                : $"{tile.Name} v{result.Version} was uploaded as a draft.";
            return new PublishOutcome(true, result, StatusMessage, result.Warnings);
        }
        catch (MarketplaceException mex)
        {
            logger.LogWarning(mex, "The marketplace refused {Id} {Version}", tile.Game.Id, tile.Game.Version);
            StatusMessage = null;
            ErrorMessage = $"{tile.Name} was not published.";
            // When the marketplace lists reasons, the message only introduces them and the caller
            // shows the details.
            return PublishOutcome.Failed(mex.Details.Count > 0 ? "The marketplace refused the package:" : mex.Message, mex.Details);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Publishing {Id} {Version} failed", tile.Game.Id, tile.Game.Version);
            StatusMessage = null;
            ErrorMessage = $"{tile.Name} was not published.";

            var message = ex switch
            {
                HttpRequestException       => $"The marketplace at {MarketplaceServer} could not be reached. Check the connection and try again.",
                TaskCanceledException      => "The upload took too long and was cancelled. Try again.",
                _                          => $"The game folder could not be packaged: {ex.Message}",
            };
            return PublishOutcome.Failed(message);
        }
        finally
        {
            IsPublishing = false;
        }
    }

    private static async Task OpenSignInAsync()
    {
        // Navigation failures are ignored, since the error message is already shown and sign-in
        // can be opened by hand.
        try { await Shell.Current.GoToAsync("signin"); }
        catch (Exception) { }
    }
}
