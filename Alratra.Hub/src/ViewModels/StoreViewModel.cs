using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Alratra.Contracts.Api;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Services;

namespace Alratra.Hub.ViewModels;

// The store is browsed like a console marketplace: three tabs (Discover, Browse,
// Installed), a spotlight of a few titles, content shelves of artwork cards, and a
// filter bar. The catalogue comes from the marketplace API and "Installed" from the
// on-device library, so one list powers every row.
public partial class StoreViewModel : ObservableObject
{
    // A title counts as NEW for a month after it is published.
    private static readonly TimeSpan NewFor = TimeSpan.FromDays(30);

    // Home-page sizes. "Browse" is the way to the rest of the catalogue.
    private const int ShelfSize = 12;
    private const int SpotlightSize = 5;
    private const int NewBadges = 3;

    // The title of the row of pending updates on the Installed tab.
    private const string UpdatesShelf = "Updates available";

    // The rows added before the first paint; the rest follow one at a time.
    private const int FirstRows = 3;

    // The pause between rows appended after the first paint, so a long tab does not
    // arrive in a single frame.
    private static readonly TimeSpan RowInterval = TimeSpan.FromMilliseconds(16);

    // Where focus was: the column last selected in each row, and the title last selected
    // on each tab.
    private readonly Dictionary<StoreRow, int> _rowPositions = [];
    private readonly Dictionary<StoreTab, string> _tabFocus = [];
    private readonly MarketplaceClient _client;
    private readonly IGameLibrary _library;
    private readonly StoreInstaller _installer;
    private readonly StoreCatalogCache _cache;
    private readonly ILogger<StoreViewModel> _logger;
    private List<StoreGameViewModel> _all = [];
    private List<StoreGameViewModel> _results;
    private List<StoreGameViewModel> _newest = [];
    private List<StoreGameViewModel> _popular = [];

    // Every build of the rows takes a new version, so rows still being appended for an
    // older build stop at the next row.
    private int _buildVersion;
    private bool _hasCatalog;

    // Nothing changes when a visit arrives with the same catalogue and the same
    // machine state, so returning to a tab redoes no work.
    private string _shownSignature;

    // Whether the rows hold focus, so the selected tile is shown as selected.
    private bool _rowsActive = true;
    private CancellationTokenSource _detailLoad;

    // The games on this device by id, as of the last load.
    private Dictionary<string, InstalledGame> _installed = new(StringComparer.OrdinalIgnoreCase);

    public StoreViewModel(
        MarketplaceClient client,
        IGameLibrary library,
        StoreInstaller installer,
        StoreCatalogCache cache,
        ILogger<StoreViewModel> logger)
    {
        _client = client;
        _library = library;
        _installer = installer;
        _cache = cache;
        _logger = logger;

        // Sign-in completes on the deep link thread, not the UI thread.
        client.Session.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(NotifyAccountChanged);
    }

    // ----- Browsing state -------------------------------------------------------

    public ObservableCollection<StoreRow> Rows { get; } = [];

    // ----- Tabs -----------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDiscoverTab), nameof(IsBrowseTab), nameof(IsInstalledTab))]
    public partial StoreTab Tab { get; set; } = StoreTab.Discover;

    public bool IsDiscoverTab => Tab == StoreTab.Discover;
    public bool IsBrowseTab => Tab == StoreTab.Browse;
    public bool IsInstalledTab => Tab == StoreTab.Installed;

    // ----- Spotlight ------------------------------------------------------------

    public ObservableCollection<SpotlightItem> Spotlight { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpotlightGame), nameof(SpotlightEyebrow), nameof(HasSpotlight))]
    public partial SpotlightItem CurrentSpotlight { get; set; }

    public StoreGameViewModel SpotlightGame => CurrentSpotlight?.Game;
    public string SpotlightEyebrow => CurrentSpotlight?.Eyebrow ?? string.Empty;
    public bool HasSpotlight => CurrentSpotlight is not null;

    partial void OnCurrentSpotlightChanged(SpotlightItem oldValue, SpotlightItem newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsCurrent = false;
        }

        if (newValue is not null)
        {
            newValue.IsCurrent = true;
        }
    }

    // ----- Selection ------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedGame), nameof(HasSelection))]
    public partial StoreTile SelectedTile { get; set; }

    public StoreGameViewModel SelectedGame => SelectedTile?.Game;
    public bool HasSelection => SelectedTile is not null;

    partial void OnSelectedTileChanged(StoreTile oldValue, StoreTile newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
        }

        if (newValue is not null)
        {
            // While focus is outside the rows (for example on the filter bar), the tile is tracked
            // as selected but not drawn as such.
            newValue.IsSelected = _rowsActive;
            // This remembers the column per row, so moving back into the row with `MoveVertical`
            // lands on the same card.
            _rowPositions[newValue.Row] = newValue.Row.Items.IndexOf(newValue);
            // The focused title is stored by package id rather than by tile, because `BuildTab`
            // creates new tiles and only the id survives a rebuild.
            _tabFocus[Tab] = newValue.Game.PackageId;
        }
    }

    // The number of cards on a grid line. A change rebuilds a tab that lays out a grid.
    [ObservableProperty]
    public partial int GridColumns { get; set; } = SpotlightSize;

    partial void OnGridColumnsChanged(int value)
    {
        // Discover has no grid lines, so a column change there needs no rebuild. Without a
        // catalogue there is nothing to lay out.
        if (Tab != StoreTab.Discover && _all.Count > 0)
        {
            BuildTab();
        }
    }

    // ----- Filters and tab content ------------------------------------------------

    public ObservableCollection<FilterChip> Filters { get; } = [];

    [ObservableProperty] public partial StoreSort Sort { get; set; } = StoreSort.Name;

    // The game type a chip filters on. Null is the catalogue as a whole.
    [ObservableProperty] public partial string Category { get; set; }

    [ObservableProperty] public partial string BrowseTitle { get; set; } = "All games";
    [ObservableProperty] public partial string BrowseCaption { get; set; } = string.Empty;
    [ObservableProperty] public partial string InstalledCaption { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetailOpen))]
    public partial StoreDetailViewModel Detail { get; set; }
    public bool IsDetailOpen => Detail is not null;
    [ObservableProperty] public partial StoreTile SelectedSimilar { get; set; }

    partial void OnSelectedSimilarChanged(StoreTile oldValue, StoreTile newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsSelected = false;
        }

        if (newValue is not null)
        {
            newValue.IsSelected = true;
        }
    }

    // ----- Loading and errors ----------------------------------------------------

    [ObservableProperty] public partial bool IsLoading { get; set; }
    [ObservableProperty] public partial bool IsPlaceholderVisible { get; set; } = true;
    public event EventHandler CatalogShown;
    [ObservableProperty] public partial bool IsOffline { get; set; }
    [ObservableProperty] public partial bool IsTabEmpty { get; set; }
    [ObservableProperty] public partial string EmptyTitle { get; set; } = string.Empty;
    [ObservableProperty] public partial string EmptyText { get; set; } = string.Empty;
    [ObservableProperty] public partial int UpdateCount { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string ErrorMessage { get; set; }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearching), nameof(SearchLabel))]
    public partial string SearchText { get; set; }

    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);
    public string SearchLabel => IsSearching ? SearchText.Trim() : "Search";

    // ----- Account ---------------------------------------------------------------

    public string ServerUrl => _client.Session.ServerUrl;
    public bool IsSignedIn => _client.Session.IsSignedIn;

    public string AccountLabel => IsSignedIn
        ? _client.Session.User?.DisplayName ?? "Signed in"
        : "Sign in";

    public string AccountInitial => IsSignedIn
        ? _client.Session.User?.DisplayName is { Length: > 0 } name
            ? name[..1].ToUpperInvariant()
            : "•"
        : "?";

    // The selected tile is shown as selected only while the rows hold focus.
    public void SetRowsActive(bool active)
    {
        _rowsActive = active;

        if (SelectedTile is not null)
        {
            SelectedTile.IsSelected = active;
        }
    }

    private void NotifyAccountChanged()
    {
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(AccountLabel));
        OnPropertyChanged(nameof(AccountInitial));
        OnPropertyChanged(nameof(ServerUrl));
    }

    // ----- Loading ---------------------------------------------------------------

    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct)
    {
        IsLoading = true;
        ErrorMessage = null;

        // Only the first paint and a search need this: once the content shelf has been
        // painted a reload repaints it in place.
        if (!_hasCatalog || IsSearching)
        {
            IsPlaceholderVisible = true;
        }

        try
        {
            await _client.Session.LoadAsync();
            NotifyAccountChanged();

            // The library scan runs off the UI thread. The token cancels both the scan and the
            // queued start.
            var installed = await Task.Run(() => _library.GetInstalledGamesAsync(ct), ct);
            // Ids compare case-insensitively here, as in `ShowCatalog`, so a marketplace id
            // matches its installed game regardless of case.
            _installed = installed.ToDictionary(g => g.Id, g => g, StringComparer.OrdinalIgnoreCase);

            // The on-device half is part of the stamp, so an install or an update repaints
            // the page even when the catalogue has not moved.
            var installedSignature = string.Join('|', installed.Select(g => $"{g.Id}:{g.Version}"));

            // This is false once a catalogue is on screen, so a later reload never swaps the live
            // page back to a cached copy.
            var needsCatalog = !_hasCatalog && !IsSearching;
            // The cache only speeds up the first paint of a plain catalogue. A search, or a page
            // that already shows a catalogue, waits for the network.
            StoreCatalogCache.Snapshot cached = needsCatalog ? _cache.Get(ServerUrl) : null;

            if (cached is not null)
            {
                ShowCatalog(cached, results: null);
                // The stamp is recorded here, so a network answer identical to the cached one
                // skips the second repaint and keeps the player's focus.
                _shownSignature = cached.Signature + installedSignature;
            }

            var newest = _client.GetGamesAsync(sort: "newest", pageSize: ShelfSize, ct: ct);
            var popular = _client.GetGamesAsync(sort: "popular", pageSize: ShelfSize, ct: ct);
            var all = _client.GetGamesAsync(sort: "name", pageSize: 100, ct: ct);
            var search = IsSearching
                ? _client.GetGamesAsync(SearchText.Trim(), sort: "name", pageSize: 100, ct: ct)
                : null;
            // `search` is null when no query is active, and `Task.WhenAll` will not take a null
            // task, so `Task.CompletedTask` stands in for it. All the requests run in parallel,
            // and the first failure surfaces in the catch below.
            await Task.WhenAll(newest, popular, all, (Task)search ?? Task.CompletedTask);

            var catalog = new StoreCatalogCache.Snapshot(
                ServerUrl, all.Result.Items, newest.Result.Items, popular.Result.Items);
            _cache.Set(catalog);

            var signature = catalog.Signature + installedSignature;

            // A search is a different extent, so it always repaints: a result set built for
            // the last signature must not outlive it. The catalogue goes back up once the
            // query clears, or when something it was built from has moved on.
            if (search is not null || _results is not null || IsOffline || signature != _shownSignature)
            {
                ShowCatalog(catalog, search?.Result.Items);
                // After a search, the stamp is cleared so that the next load always repaints. If
                // it were kept, clearing the query could match the stamp and leave the old results
                // on screen.
                _shownSignature = search is null ? signature : null;
            }
        }
        catch (OperationCanceledException)
        {
            // The view went away mid-load; there is nothing to show.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not load the store from {Server}", ServerUrl);
            ErrorMessage = ex is MarketplaceException
                ? ex.Message
                : $"Could not reach the marketplace at {ServerUrl}.";
            // The page goes offline only when nothing was ever loaded. A failed reload over a
            // shown catalogue keeps it and shows just the error.
            IsOffline = _all.Count == 0;
            if (IsOffline)
            {
                BuildTab();
            }
        }
        finally
        {
            // If this load painted nothing (the shelves stayed on the placeholder), the tab is
            // built from whatever `_all` holds, which may be empty. `UpdateEmptyState` then
            // explains it.
            if (IsPlaceholderVisible)
            {
                // Nothing painted the shelves during this load, so they are built now
                // rather than leaving the placeholder behind a finished spinner.
                BuildTab();
            }

            IsLoading = false;
        }
    }

    // Applies a catalogue to the page. Repainting throws focus away, so this only runs when
    // the catalogue has actually moved.
    private void ShowCatalog(StoreCatalogCache.Snapshot catalog, IReadOnlyList<GameSummaryDto> results)
    {
        // Every tile of a title shares one view model, so there is a single place that
        // knows how that title's install is doing.
        var games = new Dictionary<string, StoreGameViewModel>(StringComparer.OrdinalIgnoreCase);
        StoreGameViewModel Game(GameSummaryDto dto)
        {
            if (!games.TryGetValue(dto.PackageId, out var game))
            {
                // Lists share instances through this per-build dictionary. The same title in New,
                // Popular and All is one object, which is what the reference checks in
                // `BuildSpotlight` and `OpenDetail` rely on.
                games[dto.PackageId] = game = new StoreGameViewModel(dto, _installed.GetValueOrDefault(dto.PackageId));
            }

            return game;
        }

        _all = catalog.All.Select(Game).ToList();
        _newest = catalog.Newest.Select(Game).ToList();

        // The NEW badge covers the most recent few, not everything published this
        // month, so a busy month does not light up the whole catalog.
        foreach (var game in _newest.Where(g => DateTimeOffset.UtcNow - g.Game.PublishedAt < NewFor).Take(NewBadges))
        {
            game.IsNew = true;
        }

        _popular = catalog.Popular.Select(Game).ToList();
        // A null `_results` means "no search". An empty list means a search that found nothing,
        // and the two must stay distinct.
        _results = results is null ? null : [.. results.Select(Game)];

        IsOffline = false;
        _hasCatalog = true;

        BuildSpotlight();
        BuildFilters();
        BuildTab();
        CatalogShown?.Invoke(this, EventArgs.Empty);
    }

    // ----- Spotlight and filters ------------------------------------------------

    private void BuildSpotlight()
    {
        // The console home page: a handful of titles the player keeps arriving at.
        // New releases seed it, popular ones top it up, and a title never appears twice.
        var keep = CurrentSpotlight?.Game.PackageId;
        Spotlight.Clear();

        var picks = new List<SpotlightItem>();
        using var fresh = _newest.GetEnumerator();
        using var loved = _popular.GetEnumerator();
        var more = true;
        // The loop alternates one new title and one popular title, skipping duplicates. `more`
        // goes false only when both enumerators are exhausted, so short lists end the loop before
        // `SpotlightSize` is reached.
        while (picks.Count < SpotlightSize && more)
        {
            more = false;
            if (fresh.MoveNext())
            {
                more = true;
                // This is reference equality, which is valid because every title has one shared
                // view model per build.
                if (picks.All(p => p.Game != fresh.Current))
                {
                    picks.Add(new SpotlightItem(fresh.Current, fresh.Current.IsNew ? "NEW RELEASE" : "JUST ADDED"));
                }
            }

            if (picks.Count < SpotlightSize && loved.MoveNext())
            {
                more = true;
                if (picks.All(p => p.Game != loved.Current))
                {
                    picks.Add(new SpotlightItem(loved.Current, "PLAYERS LOVE IT"));
                }
            }
        }

        foreach (var pick in picks)
        {
            Spotlight.Add(pick);
        }

        // The previously shown title stays current across a rebuild if it is still picked.
        // Otherwise the first pick takes over, or null when there are none.
        CurrentSpotlight = Spotlight.FirstOrDefault(s => s.Game.PackageId == keep) ?? Spotlight.FirstOrDefault();
    }

    private void BuildFilters()
    {
        var extent = _results ?? _all;
        var categories = extent
            .SelectMany(g => g.Game.Categories)
            .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A chip that no longer matches anything (a search removed the rows it led to) is
        // dropped rather than left selected on an empty shelf.
        if (Category is not null && categories.All(c => !string.Equals(c.Key, Category, StringComparison.OrdinalIgnoreCase)))
        {
            // The category is reset before the chips are built, so the "All" chip below is the one
            // marked active.
            Category = null;
        }

        Filters.Clear();
        // The count on "All" is the size of the current extent, which is the search results during
        // a search.
        Filters.Add(new FilterChip(null, $"All  {extent.Count}") { IsActive = Category is null });
        foreach (var category in categories)
        {
            Filters.Add(new FilterChip(category.Key, $"{StoreGameViewModel.Capitalize(category.Key)}  {category.Count()}")
            {
                IsActive = string.Equals(category.Key, Category, StringComparison.OrdinalIgnoreCase),
            });
        }

        // "Sort:" so the control reads as what it does, not as the state it is holding.
        Filters.Add(new FilterChip(null, SortLabel(Sort), isSort: true));
    }

    // What the sort control actually does, rather than the state it happens to hold.
    private static string SortLabel(StoreSort sort) => sort switch
    {
        StoreSort.Newest => "Sort: Newest",
        StoreSort.Popular => "Sort: Popular",
        _ => "Sort: A–Z",
    };

    // ----- Building tabs --------------------------------------------------------

    private void BuildTab()
    {
        // A new version retires any `AppendRowsAsync` or `FillTabAsync` still running for an
        // earlier build.
        var version = ++_buildVersion;
        var keepId = _tabFocus.GetValueOrDefault(Tab);

        var source = Tab switch
        {
            StoreTab.Discover => DiscoverRows(),
            StoreTab.Browse => BrowseRows(),
            _ => InstalledRows(),
        };

        // Empty shelves are dropped, so the row indexes below refer only to rows that are shown.
        var rows = source.Where(r => r.Items.Count > 0).ToList();

        // Deselect before the clear, so the tile of a retired row is no longer marked.
        SelectedTile = null;
        Rows.Clear();
        _rowPositions.Clear();

        // A rebuild keeps focus on the title it was on. When that title is gone, the
        // first tile of the first row takes it.
        var retained = rows.SelectMany(r => r.Items).FirstOrDefault(t => t.Game.PackageId == keepId);

        // Only the first rows, and the one holding the focus, are added before the first
        // paint. The rest are appended one at a time afterwards.
        var initial = Math.Max(FirstRows, retained is null ? 0 : rows.IndexOf(retained.Row) + 1);
        foreach (var row in rows.Take(initial))
        {
            Rows.Add(row);
        }

        // Selection is set only after the rows are in `Rows`, so `OnSelectedTileChanged` records a
        // position in a row that is on screen.
        SelectedTile = retained ?? Rows.FirstOrDefault()?.Items.FirstOrDefault();
        UpdateEmptyState();

        // The shelves are painted, so the placeholder goes.
        IsPlaceholderVisible = false;

        if (rows.Count > initial)
        {
            // This is fire-and-forget. The version check inside stops it when another build
            // starts.
            _ = AppendRowsAsync(rows.Skip(initial).ToList(), version);
        }
    }

    private async Task AppendRowsAsync(List<StoreRow> rows, int version)
    {
        foreach (var row in rows)
        {
            // Yields between rows, so the rest of a wide catalogue does not arrive in
            // one go.
            await Task.Delay(RowInterval);

            // The check runs after the delay, so a build started during the pause wins and no
            // stale row is appended.
            if (version != _buildVersion)
            {
                return;
            }

            Rows.Add(row);
        }
    }

    // ----- Discover -------------------------------------------------------------

    private IEnumerable<StoreRow> DiscoverRows()
    {
        yield return Row("New arrivals", "Fresh on the marketplace", _newest);
        yield return Row("Most popular", "What everyone is playing", _popular);
        yield return Row(
            "Play together",
            "Grab a second controller",
            _all.Where(g => g.IsMultiplayer).OrderByDescending(g => g.Game.DownloadCount));

        // The biggest categories, as rows. A row needs a few titles to feel like one, so
        // a category present on fewer than three titles stays a filter and nothing more.
        var categories = _all
            .SelectMany(g => g.Game.Categories)
            .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() >= 3)
            .OrderByDescending(g => g.Count())
            .ToList();

        foreach (var category in categories.Take(2))
        {
            yield return Row(
                StoreGameViewModel.Capitalize(category.Key),
                $"{category.Count()} titles",
                _all.Where(g => g.Game.Categories.Contains(category.Key, StringComparer.OrdinalIgnoreCase)));
        }
    }

    // ----- Browse ---------------------------------------------------------------

    // The search results or the whole catalogue as a grid of cards, narrowed by the
    // category chip and ordered by the sort, with a caption saying how many titles that
    // leaves.
    private IEnumerable<StoreRow> BrowseRows()
    {
        var extent = (_results ?? _all).Where(g => Category is null
            || g.Game.Categories.Contains(Category, StringComparer.OrdinalIgnoreCase));

        // Alphabetical is culture-aware, so diacritics and case variants of a name sort
        // together.
        var ordered = Sort switch
        {
            StoreSort.Newest => extent.OrderByDescending(g => g.Game.PublishedAt),
            StoreSort.Popular => extent.OrderByDescending(g => g.Game.DownloadCount),
            _ => extent.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase),
        };

        var games = ordered.ToList();

        BrowseTitle = IsSearching
            ? $"Results for “{SearchText.Trim()}”"
            : Category is null ? "All games" : StoreGameViewModel.Capitalize(Category);
        // The singular form is used only for exactly one. Zero reads "0 titles".
        BrowseCaption = games.Count == 1 ? "1 title" : $"{games.Count} titles";

        return Grid(games);
    }

    // ----- Installed ------------------------------------------------------------

    private IEnumerable<StoreRow> InstalledRows()
    {
        // Everything on this device, or being installed, with the store's artwork and
        // version numbers on top.
        var all = _all.Where(g => g.IsOnDevice || g.IsInstalling).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Updates are drawn from the same sorted list, so the update shelf is alphabetical too.
        var waiting = all.Where(g => g.State == InstallState.UpdateAvailable).ToList();

        UpdateCount = waiting.Count;
        InstalledCaption = all.Count == 0
            ? string.Empty
            : (all.Count == 1 ? "1 title on this device" : $"{all.Count} titles on this device")
                + (waiting.Count == 0
                    ? "  ·  everything is up to date"
                    : waiting.Count == 1 ? "  ·  1 update" : $"  ·  {waiting.Count} updates");

        var rows = new List<StoreRow>();

        if (waiting.Count > 0)
        {
            rows.Add(Row(UpdatesShelf, "Newer versions are waiting", waiting));
        }

        // Every installed title in one card grid, the way the Browse tab does it.
        rows.AddRange(Grid(all));

        return rows;
    }

    // ----- Empty state -----------------------------------------------------------

    private void UpdateEmptyState()
    {
        // Offline always shows the empty panel, even when rows were built, because there is no
        // catalogue behind them.
        IsTabEmpty = Rows.Count == 0 || IsOffline;

        if (IsOffline)
        {
            // `ErrorMessage` can be null when offline was set before an error was recorded, so the
            // default text covers it.
            var message = ErrorMessage ?? $"Could not reach the marketplace at {ServerUrl}.";
            EmptyTitle = "The store is offline";
            EmptyText = message;
            return;
        }

        (EmptyTitle, EmptyText) = Tab switch
        {
            StoreTab.Browse when IsSearching => ("No matches", "Try another name, developer or category."),
            StoreTab.Installed => ("Nothing installed yet", "Find something to play in Discover or Browse."),
            _ => ("Nothing here yet", "No titles are published on this marketplace."),
        };
    }

    // ----- Row builders ----------------------------------------------------------

    private static StoreRow Row(string title, string caption, IEnumerable<StoreGameViewModel> games)
    {
        var row = new StoreRow(title, caption);
        foreach (var game in games)
        {
            row.Items.Add(new StoreTile(row, game));
        }

        return row;
    }

    // Lays the games out as grid lines of `GridColumns` cards each.
    private IEnumerable<StoreRow> Grid(IEnumerable<StoreGameViewModel> games)
    {
        // `Chunk` throws for a size below 1, so a zero or negative `GridColumns` is treated as one
        // card per line.
        var width = Math.Max(1, GridColumns);
        foreach (var chunk in games.Chunk(width))
        {
            var row = new StoreRow(string.Empty, string.Empty, isGridLine: true);
            foreach (var game in chunk)
            {
                row.Items.Add(new StoreTile(row, game));
            }

            yield return row;
        }
    }

    // ----- Navigation ------------------------------------------------------------

    public event EventHandler TabShown;

    public bool ShowTab(StoreTab tab)
    {
        if (tab == Tab)
        {
            return false;
        }

        Tab = tab;

        _ = FillTabAsync();
        return true;
    }

    // Switching tabs clears the old rows and shows the placeholder at once; the new rows
    // follow a short beat later. A newer switch in the meantime owns the shelves, which
    // the build version tells.
    private static readonly TimeSpan TabSwitchDelay = TimeSpan.FromMilliseconds(32);

    private async Task FillTabAsync()
    {
        var version = ++_buildVersion;
        SelectedTile = null;
        Rows.Clear();
        IsTabEmpty = false;
        IsPlaceholderVisible = true;

        await Task.Delay(TabSwitchDelay);
        if (version != _buildVersion)
        {
            return; // A newer switch owns the shelves now.
        }

        if (!_hasCatalog && !IsOffline)
        {
            // The catalogue is still on its way down, and `LoadAsync` will finish the
            // build once it is.
            TabShown?.Invoke(this, EventArgs.Empty);
            return;
        }

        BuildTab();
        TabShown?.Invoke(this, EventArgs.Empty);
    }

    // The gesture form of `ShowTab`; neither repaints when the target is already showing.
    // Returns whether anything happened, which is false at either end of the tab order.
    public bool MoveTab(int delta)
    {
        var next = (int)Tab + delta;
        // This relies on the three tabs being 0, 1 and 2 in order, so stepping past either end
        // does nothing instead of wrapping.
        return next is >= 0 and <= 2 && ShowTab((StoreTab)next);
    }

    public bool MoveSpotlight(int delta)
    {
        if (Spotlight.Count < 2 || CurrentSpotlight is null)
        {
            return false;
        }

        // The count is added before the modulo so that a negative step wraps. For example, index 0
        // with a delta of −1 among 5 items gives (0 − 1 + 5) % 5 = 4.
        var index = (Spotlight.IndexOf(CurrentSpotlight) + delta + Spotlight.Count) % Spotlight.Count;
        CurrentSpotlight = Spotlight[index];
        return true;
    }

    // A filter or a sort rebuilds the same extent rather than reloading it, with the
    // focus starting over from the top.
    public void ApplyFilter(FilterChip chip)
    {
        if (chip.IsSort)
        {
            // Each press cycles through the three sorts in enum order and wraps after the third.
            Sort = (StoreSort)(((int)Sort + 1) % 3);

            // The chip names the sort now in use.
            chip.Label = SortLabel(Sort);
        }
        else
        {
            if (string.Equals(chip.Category, Category, StringComparison.OrdinalIgnoreCase))
            {
                // Picking the chip that is already active does not rebuild, so the focus is not
                // thrown back to the top.
                return;
            }

            Category = chip.Category;
            foreach (var other in Filters)
            {
                other.IsActive = !other.IsSort && string.Equals(other.Category, Category, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Forgetting the Browse focus makes the rebuild start at the first card of the new order.
        _tabFocus.Remove(StoreTab.Browse);
        BuildTab();
    }

    public bool MoveHorizontal(int delta)
    {
        // With nothing focused the press has no column to move, so it selects the first
        // tile in view rather than returning `false`.
        if (SelectedTile is null)
        {
            return (SelectedTile = Rows.FirstOrDefault()?.Items.FirstOrDefault()) is not null;
        }

        var items = SelectedTile.Row.Items;
        // The index is clamped at the ends of a row, so a press past the edge returns false and
        // lets the caller move focus out of the rows.
        var index = Math.Clamp(items.IndexOf(SelectedTile) + delta, 0, items.Count - 1);
        if (items[index] == SelectedTile)
        {
            return false;
        }

        SelectedTile = items[index];
        return true;
    }

    public bool MoveVertical(int delta)
    {
        if (Rows.Count == 0)
        {
            return false;
        }

        if (SelectedTile is null)
        {
            SelectedTile = Rows[0].Items.FirstOrDefault();
            return SelectedTile is not null;
        }

        // Clamping makes a step past the top or bottom row land on the same row, which is caught
        // just below as "no move".
        var rowIndex = Math.Clamp(Rows.IndexOf(SelectedTile.Row) + delta, 0, Rows.Count - 1);
        var row = Rows[rowIndex];
        if (row == SelectedTile.Row)
        {
            return false;
        }

        // Both sides of a step are grid lines of the same gallery, so a thumb crossing two
        // of them keeps its column. Anywhere else the row's last position is restored.
        var column = row.IsGridLine && SelectedTile.Row.IsGridLine
            ? SelectedTile.Row.Items.IndexOf(SelectedTile)
            : _rowPositions.GetValueOrDefault(row);
        SelectedTile = row.Items[Math.Clamp(column, 0, row.Items.Count - 1)];
        return true;
    }

    public bool MoveSimilar(int delta)
    {
        if (Detail is null || SelectedSimilar is null)
        {
            return false;
        }

        var items = Detail.Similar.Items;
        // This has the same edge behaviour as `MoveHorizontal`, within the open page's similar
        // titles.
        var index = Math.Clamp(items.IndexOf(SelectedSimilar) + delta, 0, items.Count - 1);
        if (items[index] == SelectedSimilar)
        {
            return false;
        }

        SelectedSimilar = items[index];
        return true;
    }

    // On a phone or a tablet a tap on a card opens its page. Elsewhere the first click
    // selects the card and a second one opens it.
    public event EventHandler CardTapped;

    private static bool OpensOnFirstTap =>
        DeviceInfo.Idiom == DeviceIdiom.Phone || DeviceInfo.Idiom == DeviceIdiom.Tablet;

    [RelayCommand]
    private void Select(StoreTile tile)
    {
        if (Detail is not null && tile.Row == Detail.Similar)
        {
            // A similar-titles card is handled separately from the shelves, so opening it does not
            // disturb `SelectedTile` and the place to return to.
            if (tile == SelectedSimilar || OpensOnFirstTap)
            {
                OpenDetail(tile.Game);
            }
            else
            {
                SelectedSimilar = tile;
                CardTapped?.Invoke(this, EventArgs.Empty);
            }

            return;
        }

        // A second click opens the page only when the tile is both current and visibly selected.
        // After focus has left the rows, the first click just reselects.
        if ((tile == SelectedTile && tile.IsSelected) || OpensOnFirstTap)
        {
            // `SelectedTile` is set before opening so the store remembers where to return.
            SelectedTile = tile;
            OpenDetail(tile.Game);
        }
        else
        {
            SelectedTile = tile;
            CardTapped?.Invoke(this, EventArgs.Empty);
        }
    }

    // Raised when a media item of the open page is picked.
    public event EventHandler MediaTapped;

    [RelayCommand]
    private void SelectMedia(StoreMediaItem item)
    {
        if (Detail is null || !Detail.Media.Contains(item))
        {
            return;
        }

        Detail.CurrentMedia = item;
        MediaTapped?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void SelectSpotlight(SpotlightItem item)
    {
        if (item == CurrentSpotlight)
        {
            OpenDetail(item.Game);
        }
        else
        {
            CurrentSpotlight = item;
        }
    }

    [RelayCommand]
    private void SelectFilter(FilterChip chip)
    {
        foreach (var other in Filters)
        {
            other.IsFocused = false;
        }

        ApplyFilter(chip);
    }

    [RelayCommand]
    private void SelectTab(StoreTab tab)
    {
        ShowTab(tab);
    }

    // ----- Detail page -----------------------------------------------------------

    public void OpenDetail(StoreGameViewModel game)
    {
        // The page is built from the shared view model, so install progress shows on the page and
        // on the shelves at the same time.
        var detail = new StoreDetailViewModel(game);

        // Titles sharing the most categories first, then the most downloaded, up to ten.
        // A title sharing none is left out.
        foreach (var (similar, _) in _all
            .Where(g => g != game)
            .Select(g => (Game: g, Shared: g.Game.Categories.Intersect(game.Game.Categories, StringComparer.OrdinalIgnoreCase).Count()))
            .Where(x => x.Shared > 0)
            .OrderByDescending(x => x.Shared)
            .ThenByDescending(x => x.Game.Game.DownloadCount)
            .Take(10))
        {
            detail.Similar.Items.Add(new StoreTile(detail.Similar, similar));
        }

        SelectedSimilar = null;
        ErrorMessage = null;
        Detail = detail;
        _ = LoadDetailAsync(detail);
    }

    public void CloseDetail()
    {
        _detailLoad?.Cancel();
        SelectedSimilar = null;
        Detail = null;
    }

    // Downloads, developer and additions are not on the list card, so they are
    // fetched here. A failure leaves what the list provided.
    private async Task LoadDetailAsync(StoreDetailViewModel detail)
    {
        _detailLoad?.Cancel();
        // Opening another page cancels the previous fetch, so only the newest page's request is
        // alive.
        var cts = _detailLoad = new CancellationTokenSource();

        try
        {
            var dto = await _client.GetGameAsync(detail.Game.PackageId, cts.Token);
            // The result is applied only if this page is still open. A late answer for a page that
            // was closed or replaced is dropped.
            if (dto is not null && Detail == detail)
            {
                detail.Apply(dto);
            }
        }
        catch (OperationCanceledException)
        {
            // The page went away; nothing to show.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load the store page of {Id}", detail.Game.PackageId);
        }
        finally
        {
            // This runs even on cancel or failure, so the page never stays stuck on its loading
            // indicator.
            detail.IsLoading = false;
        }
    }

    // ----- Searching -------------------------------------------------------------

    // The search is not a mode of the current shelf. Wherever it is done from, it lands
    // the player on Browse with no category left narrowing the results and the focus
    // starting over on the first result.
    [RelayCommand]
    private async Task SearchAsync()
    {
        Category = null;
        _tabFocus.Remove(StoreTab.Browse);
        var switched = Tab != StoreTab.Browse;
        // `Tab` is set directly, not through `ShowTab`, so no separate fill starts. `LoadAsync`
        // paints Browse once the results arrive.
        Tab = StoreTab.Browse;

        // A fill still in flight belongs to the shelf being left.
        _buildVersion++;
        SelectedTile = null;
        Rows.Clear();
        IsTabEmpty = false;
        IsPlaceholderVisible = true;

        // This goes through the command, so a search shares the load's busy state instead of
        // starting a second, parallel load.
        await LoadCommand.ExecuteAsync(null);
        if (switched)
        {
            TabShown?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private Task ClearSearchAsync()
    {
        SearchText = null;
        // A cleared query reuses the search path, so Browse returns to the whole catalogue with
        // the focus reset.
        return SearchAsync();
    }

    [RelayCommand]
    private async Task OpenAccountAsync()
    {
        try
        {
            await Shell.Current.GoToAsync("signin");
        }
        catch (Exception)
        {
            // The store stays where it is.
        }
    }

    /// <summary>
    /// A null game gives false, so the command is disabled rather than failing when nothing is
    /// selected.
    /// </summary>
    private static bool CanRunPrimary(StoreGameViewModel game) => game?.HasPrimaryAction ?? false;

    [RelayCommand(CanExecute = nameof(CanRunPrimary))]
    private async Task PrimaryAsync(StoreGameViewModel game)
    {
        if (game is null)
        {
            return;
        }

        if (game.CanInstall)
        {
            await InstallAsync(game);
        }
        else if (game.CanPlay)
        {
            await PlayAsync(game);
        }
    }

    private async Task PlayAsync(StoreGameViewModel game)
    {
        if (game.Installed is not { } installed)
        {
            return;
        }

        ErrorMessage = null;

        try
        {
            await Shell.Current.GoToAsync("game", new ShellNavigationQueryParameters { ["game"] = installed });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch {Id} from the store", installed.Id);
            ErrorMessage = $"Could not start {game.Name}.";
        }
    }

    private async Task InstallAsync(StoreGameViewModel game)
    {
        // Installing needs an account. The player is sent to sign in and the install is not
        // retried afterwards.
        if (!IsSignedIn)
        {
            await OpenAccountAsync();
            return;
        }

        ErrorMessage = null;
        // The previous state is kept so a failure restores exactly what was shown, for example
        // "update available" rather than "not installed".
        var previousState = game.State;
        game.State = InstallState.Installing;
        game.Progress = 0;
        game.ProgressText = "Fetching details…";
        // The state is now Installing, so the command is re-queried to disable a second press
        // while this install runs.
        PrimaryCommand.NotifyCanExecuteChanged();

        try
        {
            // `Progress<T>` reports on the context it was created on, which may not be the UI
            // thread here, so every update is also marshalled to the main thread.
            var progress = new Progress<InstallProgress>(p => MainThread.BeginInvokeOnMainThread(() =>
            {
                game.Progress = p.Fraction;
                game.ProgressText = p.Text;
            }));

            var installed = await _installer.InstallLatestAsync(game.PackageId, progress);
            game.MarkInstalled(installed);
            _logger.LogInformation("Installed {Id} {Version} from the marketplace", installed.Id, installed.Version);

            // Only the Installed tab groups by install state, so the other tabs keep their layout
            // and focus.
            if (Tab == StoreTab.Installed)
            {
                BuildTab();
            }
        }
        catch (MarketplaceException ex)
        {
            game.State = previousState;
            game.ProgressText = null;
            ErrorMessage = ex.Message;

            // An expired or missing session leads to sign-in after the message is set, so the
            // reason stays visible behind it.
            if (ex.Status == System.Net.HttpStatusCode.Unauthorized)
            {
                await OpenAccountAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Install of {Id} failed", game.PackageId);
            game.State = previousState;
            game.ProgressText = null;
            ErrorMessage = $"Could not install {game.Name}: {ex.Message}";
        }
        finally
        {
            PrimaryCommand.NotifyCanExecuteChanged();
        }
    }
}
