/*
 * Drives a controller-first game store page whose focus lives in one of several zones (top bar,
 * spotlight, filters, rows, and three detail zones) held in _zone. Keys reach OnLauncherKey from
 * LauncherKeys while the page is visible, or from the hardware back button. They are routed to the
 * detail handler or the front handler depending on whether the view model reports an open detail.
 * Movement inside rows, the spotlight and similar games is delegated to the view model, while the
 * page tracks the top bar and filter indexes itself. Every zone change goes through SetZone, which
 * redraws focus, scrolls, updates the backdrop and refreshes video. OnAppearing attaches key
 * handling, starts the one-second timer and schedules the catalog load; OnDisappearing undoes
 * this.
 */
using Alratra.Hub.Services;
using Alratra.Hub.Services.Input;
using Alratra.Hub.ViewModels;

namespace Alratra.Hub.Views;

/// <summary>
/// Game store catalog.
///
/// The page alternates between two looks. The catalog shows a featured game in the spotlight while
/// poster rows pass in front of it. Opening a game reveals its own detail view instead, with its
/// primary action, media and similar games.
/// </summary>
public partial class StorePage
{
    public const string Route = "store";

    private const int CardWidth = 260;
    private const int CardSpacing = 16;
    private const string PulseAnimation = "SkeletonPulse";
    private const int PlaceholderShelves = 3;
    private const int PlaceholderCards = 7;

    private readonly StoreViewModel _viewModel;
    private readonly GameInputService _input;
    /// <summary>
    /// Top bar items in left-to-right order. The first three are the tabs and are cast to and from
    /// StoreTab by index in MoveHorizontal and MoveUp, so they must stay first and in enum order.
    /// </summary>
    private readonly Border[] _topItems;
    private readonly IDispatcherTimer _spotlightTimer;
    private bool _leaving;
    private bool _loadedOnce;
    /// <summary>
    /// The area that currently owns focus. _frontZone keeps the last zone outside the detail view;
    /// SetZone updates it.
    /// </summary>
    private Zone _zone = Zone.Rows;
    private Zone _frontZone = Zone.Rows;
    /// <summary>
    /// Index into _topItems. It is only meaningful while _zone is TopBar and is clamped to the
    /// array bounds on every horizontal move.
    /// </summary>
    private int _topIndex;
    private int _filterIndex;
    /// <summary>
    /// Stamped on each key the page accepts, after the keyboard and search-entry checks in
    /// OnLauncherKey have passed.
    /// </summary>
    private DateTime _lastInput = DateTime.UtcNow;
    private StoreDetailViewModel? _detail;
    private bool _visible;
    private int _slide = -1;
    private DateTime _lastSlide = DateTime.UtcNow;

    public StorePage(StoreViewModel viewModel, GameInputService input)
    {
        // InitializeComponent must run first, because the named elements used below are only
        // assigned by it.
        InitializeComponent();
        // The parts of the page its builders make: item templates, then the header and state panels.
        BindableLayout.SetItemTemplate(SpotlightStrip, CreateSpotlightTemplate());
        BindableLayout.SetItemTemplate(FilterPills, new DataTemplate(CreateFilterPill));
        BindableLayout.SetItemTemplate(RowsHost, new DataTemplate(CreateSectionView));
        BindableLayout.SetItemTemplate(MediaHost, new DataTemplate(CreateMediaTile));
        BindableLayout.SetItemTemplate(DetailDevices, new DataTemplate(CreateMetaSlotView));
        FiltersView.Insert(0, BuildBrowseHeader());
        InstalledHeader.Content = BuildInstalledHeader();
        ContentHost.Add(BuildEmptyState());
        ContentHost.Add(BuildErrorState());

        // The view model becomes the binding context only after the templates and built panels are
        // in place.
        BindingContext = _viewModel = viewModel;
        _input = input;
        _topItems = [DiscoverTab, BrowseTab, InstalledTab, SearchButton, AccountButton];

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.CardTapped += OnCardTapped;
        _viewModel.TabShown += OnTabShown;
        _viewModel.CatalogShown += OnViewModelContentLoaded;
        _viewModel.MediaTapped += OnMediaTapped;
        SizeChanged += OnPageSizeChanged;
        ContentScroller.SizeChanged += OnSpotlightSizeChanged;
        DetailScroller.SizeChanged += OnDetailSizeChanged;

        // The timer ticks once a second into OnRotationTick. It runs only between OnAppearing and
        // OnDisappearing.
        _spotlightTimer = Dispatcher.CreateTimer();
        _spotlightTimer.Interval = TimeSpan.FromSeconds(1);
        _spotlightTimer.Tick += OnRotationTick;

        // Placeholder rows and the current tab are drawn before any data loads, so the page is
        // never blank on first show.
        BuildPlaceholderRows();
        RenderTab();
        RenderPlaceholder();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _leaving = false;

        // Without a physical keyboard the search entry is not typed into directly; the onscreen one is used.
        var physical = GameInputService.HasPhysicalKeyboard();
        SearchEntry.IsReadOnly = !physical;
        SearchEntry.InputTransparent = !physical;

        // The delayed load below checks this flag, so a page that is left before the delay expires
        // does not start loading.
        _visible = true;
        LauncherKeys.Attach(OnLauncherKey);
        Backdrop.Resume();
        _spotlightTimer.Start();
        // Focus returns to the detail's primary action if a detail was still open; otherwise it
        // goes to the first content zone for the current tab.
        SetZone(_viewModel.IsDetailOpen ? Zone.DetailAction : FirstContentZone());
        RenderPlaceholder();

        Dispatcher.DispatchDelayed(LoadDelay, () =>
        {
            // CanExecute guards against starting a load the command currently refuses, for example
            // one already in progress.
            if (_visible && _viewModel.LoadCommand.CanExecute(null))
            {
                _viewModel.LoadCommand.Execute(null);
            }
        });
    }

    protected override void OnDisappearing()
    {
        // Teardown mirrors OnAppearing: the keyboard is cancelled first so it cannot keep
        // consuming keys, then key handling, backdrop and timer stop.
        KeyboardOverlay.Cancel();
        LauncherKeys.Detach();
        Backdrop.Pause();
        _spotlightTimer.Stop();
        // Cleared before RenderVideo runs and before any pending delayed load fires.
        _visible = false;
        RenderVideo();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        // The onscreen keyboard answers its own back button. Otherwise the hardware key reaches the
        // page exactly like a controller's B button.
        if (KeyboardOverlay.IsOpen)
        {
            KeyboardOverlay.Cancel();
            return true;
        }

        OnLauncherKey(LauncherKey.Back);
        // Back is always handled here and never closes the app.
        return true;
    }

    /// <summary>
    /// Returning false leaves the key unhandled. This happens for every key while the onscreen
    /// keyboard is open, and for every key except Back while the search entry has focus, so typing
    /// is not turned into navigation.
    /// </summary>
    private bool OnLauncherKey(LauncherKey key)
    {
        if (KeyboardOverlay.IsOpen)
        {
            return false;
        }
        if (SearchEntry.IsFocused && key != LauncherKey.Back)
        {
            return false;
        }

        _lastInput = DateTime.UtcNow;

        // The detail view takes precedence: while it is open, front navigation never sees a key.
        return _viewModel.IsDetailOpen ? OnDetailKey(key) : OnFrontKey(key);
    }

    private bool OnFrontKey(LauncherKey key)
    {
        switch (key)
        {
            case LauncherKey.PreviousTab:
            case LauncherKey.NextTab:
                // A refused tab change only plays a bump; the key still counts as handled.
                if (!_viewModel.MoveTab(key == LauncherKey.NextTab ? 1 : -1))
                {
                    UiSounds.Bump();
                }
                return true;
            case LauncherKey.Left:
                return MoveHorizontal(-1);
            case LauncherKey.Right:
                return MoveHorizontal(1);
            case LauncherKey.Up:
                return MoveUp();
            case LauncherKey.Down:
                return MoveDown();
            case LauncherKey.Activate:
                Activate();
                return true;
            case LauncherKey.Options:
                // Y runs the primary action of the focused game. When there is no such game or the
                // command refuses it, the key is passed on.
                if (FocusedGame() is { } game && _viewModel.PrimaryCommand.CanExecute(game))
                {
                    _viewModel.PrimaryCommand.Execute(game);
                    return true;
                }
                return false;
            case LauncherKey.Store:
                // The store key jumps focus to the search button before starting the search, so
                // the top bar shows where input is going.
                FocusTop(Top_Search);
                BeginSearch();
                return true;
            // Back unwinds one level at a time. It leaves the search entry, then returns from a
            // secondary zone such as the top bar to the first content zone, and only leaves the
            // page from the first content zone or the rows. Example: on Discover with a spotlight,
            // Back from the top bar goes to Spotlight, and a second Back leaves.
            case LauncherKey.Back:
                if (SearchEntry.IsFocused)
                {
                    SearchEntry.Unfocus();
                    FocusTop(Top_Search);
                }
                else if (_zone != FirstContentZone() && _zone != Zone.Rows)
                {
                    SetZone(FirstContentZone());
                }
                else
                {
                    Leave();
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Detail navigation is a vertical stack of action, then media if present, then similar games
    /// if present. Left and Right only act inside media or similar; anything that falls through the
    /// switch returns false.
    /// </summary>
    private bool OnDetailKey(LauncherKey key)
    {
        switch (key)
        {
            case LauncherKey.Left:
                if (_zone == Zone.DetailSimilar)
                {
                    if (_viewModel.MoveSimilar(-1))
                    {
                        return true;
                    }
                    UiSounds.Bump();
                    return false;
                }
                if (_zone == Zone.DetailMedia)
                {
                    if (_viewModel.Detail?.MoveMedia(-1) == true)
                    {
                        return true;
                    }
                    UiSounds.Bump();
                    return false;
                }
                break;
            case LauncherKey.Right:
                if (_zone == Zone.DetailSimilar)
                {
                    if (_viewModel.MoveSimilar(1))
                    {
                        return true;
                    }
                    UiSounds.Bump();
                    return false;
                }
                if (_zone == Zone.DetailMedia)
                {
                    if (_viewModel.Detail?.MoveMedia(1) == true)
                    {
                        return true;
                    }
                    UiSounds.Bump();
                    return false;
                }
                break;
            case LauncherKey.Down:
                if (_zone == Zone.DetailAction && _viewModel.Detail?.HasMedia == true)
                {
                    SetZone(Zone.DetailMedia);
                    return true;
                }
                if ((_zone == Zone.DetailAction || _zone == Zone.DetailMedia) && _viewModel.Detail?.HasSimilar == true)
                {
                    // The ??= keeps an existing similar selection and picks the first item only
                    // when none is set, so focus has a target on entry.
                    _viewModel.SelectedSimilar ??= _viewModel.Detail.Similar.Items[0];
                    SetZone(Zone.DetailSimilar);
                    return true;
                }
                break;
            case LauncherKey.Up:
                if (_zone == Zone.DetailSimilar && _viewModel.Detail?.HasMedia == true)
                {
                    SetZone(Zone.DetailMedia);
                    return true;
                }
                if (_zone == Zone.DetailMedia || _zone == Zone.DetailSimilar)
                {
                    SetZone(Zone.DetailAction);
                    return true;
                }
                break;
            case LauncherKey.Activate:
                if (_zone == Zone.DetailSimilar && _viewModel.SelectedSimilar is { } similar)
                {
                    // Activating a similar game opens that game's detail in place of the current
                    // one.
                    OpenDetail(similar.Game);
                }
                else if (_viewModel.Detail?.Game is { } current
                    && _viewModel.PrimaryCommand.CanExecute(current))
                {
                    _viewModel.PrimaryCommand.Execute(current);
                }
                // Activate is always reported as handled, even when nothing could run.
                return true;
            case LauncherKey.Options:
                if (_zone == Zone.DetailSimilar && _viewModel.SelectedSimilar is { } other)
                {
                    if (_viewModel.PrimaryCommand.CanExecute(other.Game))
                    {
                        _viewModel.PrimaryCommand.Execute(other.Game);
                    }
                    return true;
                }
                break;
            case LauncherKey.Back:
                // Back inside the detail view always closes it and never leaves the page.
                CloseDetail();
                return true;
        }
        return false;
    }

    /// <summary>
    /// Discover with a spotlight starts at Spotlight, Browse with filters starts at Filters, and
    /// everything else starts at Rows.
    /// </summary>
    private Zone FirstContentZone() => _viewModel.Tab switch
    {
        StoreTab.Discover when _viewModel.HasSpotlight => Zone.Spotlight,
        StoreTab.Browse when _viewModel.Filters.Count > 0 => Zone.Filters,
        _ => Zone.Rows,
    };

    private bool MoveHorizontal(int delta)
    {
        switch (_zone)
        {
            case Zone.TopBar:
                // Example: with five items and _topIndex 4, delta +1 clamps back to 4, so the move
                // is refused with a bump.
                var top = Math.Clamp(_topIndex + delta, 0, _topItems.Length - 1);
                if (top == _topIndex)
                {
                    UiSounds.Bump();
                    return false;
                }
                _topIndex = top;
                // Moving across the tabs switches the tab immediately; Search and Account only
                // take focus.
                if (top <= 2)
                {
                    _viewModel.ShowTab((StoreTab)top);
                }
                RenderFocus();
                return true;
            case Zone.Spotlight:
                return _viewModel.MoveSpotlight(delta);
            case Zone.Filters:
                var filter = Math.Clamp(_filterIndex + delta, 0, _viewModel.Filters.Count - 1);
                if (filter == _filterIndex)
                {
                    UiSounds.Bump();
                    return false;
                }
                _filterIndex = filter;
                RenderFocus();
                return true;
            default:
                // Rows and any other zone delegate horizontal movement to the view model and bump
                // when it refuses.
                if (_viewModel.MoveHorizontal(delta))
                {
                    return true;
                }
                UiSounds.Bump();
                return false;
        }
    }

    private bool MoveUp()
    {
        switch (_zone)
        {
            case Zone.TopBar:
                return false;
            case Zone.Rows:
                // Up first moves between rows. At the top row it climbs to the header zone when
                // the tab has one, and otherwise falls through to the tab in the top bar.
                if (_viewModel.MoveVertical(-1))
                {
                    return true;
                }
                if (FirstContentZone() != Zone.Rows)
                {
                    SetZone(FirstContentZone());
                    return true;
                }
                break;
        }
        // Spotlight and Filters, and the top row with no header zone, all land on the top-bar item
        // of the current tab.
        FocusTop((int)_viewModel.Tab);
        return true;
    }

    private bool MoveDown()
    {
        switch (_zone)
        {
            case Zone.TopBar:
                SetZone(FirstContentZone());
                return true;
            case Zone.Spotlight:
            case Zone.Filters:
                // Down from a header zone only enters the rows when at least one row exists;
                // otherwise the key is unhandled.
                if (_viewModel.Rows.Count > 0)
                {
                    SetZone(Zone.Rows);
                    return true;
                }
                break;
            case Zone.Rows:
                if (_viewModel.MoveVertical(1))
                {
                    return true;
                }
                UiSounds.Bump();
                return false;
        }
        return false;
    }

    private void Activate()
    {
        switch (_zone)
        {
            case Zone.TopBar:
                // Tabs are already shown as focus passes over them, so activating one just drops
                // focus into its content.
                if (_topIndex <= 2)
                {
                    SetZone(FirstContentZone());
                }
                else if (_topItems[_topIndex] == SearchButton)
                {
                    BeginSearch();
                }
                else
                {
                    _viewModel.OpenAccountCommand.Execute(null);
                }
                break;
            case Zone.Spotlight:
                if (_viewModel.SpotlightGame is { } spotlight)
                {
                    OpenDetail(spotlight);
                }
                break;
            case Zone.Filters:
                // The bounds check protects against a filter list that shrank after _filterIndex
                // was set.
                if (_filterIndex < _viewModel.Filters.Count)
                {
                    _viewModel.ApplyFilter(_viewModel.Filters[_filterIndex]);
                }
                break;
            case Zone.Rows:
                if (_viewModel.SelectedGame is { } selected)
                {
                    OpenDetail(selected);
                }
                break;
        }
    }

    private void SetZone(Zone zone)
    {
        // Entering the rows without a selection calls MoveHorizontal(0), giving the view model a
        // chance to settle a selection before focus is drawn.
        if (zone == Zone.Rows && !_viewModel.HasSelection)
        {
            _viewModel.MoveHorizontal(0);
        }
        if (zone == Zone.Filters)
        {
            // Math.Max(0, …) keeps the upper bound non-negative, so an empty filter list clamps
            // the index to 0 instead of failing.
            _filterIndex = Math.Clamp(_filterIndex, 0, Math.Max(0, _viewModel.Filters.Count - 1));
        }
        _zone = zone;
        // Only zones outside the detail view are remembered as the front zone.
        if (zone is not (Zone.DetailAction or Zone.DetailMedia or Zone.DetailSimilar))
        {
            _frontZone = zone;
        }
        // Focus is drawn before scrolling, and the backdrop and video are updated last, once the
        // new zone is fully set.
        RenderFocus();
        ScrollToFocus();
        UpdateBackdrop();
        RenderVideo();
    }

    private void FocusTop(int index)
    {
        _topIndex = index;
        SetZone(Zone.TopBar);
    }

    private void RenderFocus()
    {
        for (var i = 0; i < _topItems.Length; i++)
        {
            FocusRing.Apply(_topItems[i], _zone == Zone.TopBar && i == _topIndex);
        }
        // Tab items lose any background unless they hold focus. Only indexes 0 to 2 are cleared,
        // so Search and Account keep theirs.
        for (var i = 0; i <= 2; i++)
        {
            if (_zone != Zone.TopBar || i != _topIndex)
            {
                _topItems[i].BackgroundColor = Colors.Transparent;
            }
        }
        FocusRing.Apply(BackButton, false);

        var spotlightFocused = _zone == Zone.Spotlight;
        // The accent stroke stays on; only its thickness and the glow are toggled, so spotlight
        // focus shows and hides without rebuilding the brush.
        SpotlightButton.Stroke = new SolidColorBrush(FocusRing.Accent);
        SpotlightButton.StrokeThickness = spotlightFocused ? 3 : 0;
        SpotlightButton.Shadow = FocusRing.Glow(spotlightFocused ? 0.7f : 0f, 22);

        for (var i = 0; i < _viewModel.Filters.Count; i++)
        {
            _viewModel.Filters[i].IsFocused = _zone == Zone.Filters && i == _filterIndex;
        }
        // Rows show their own selection highlight only while the rows zone owns focus.
        _viewModel.SetRowsActive(_zone == Zone.Rows);

        // The detail page has its own focusable action, separate from the rows beneath it.
        RenderDetailButton(_zone == Zone.DetailAction);
        _viewModel.Detail?.FocusMedia(_zone == Zone.DetailMedia);
        RenderLegend();
        RenderDim();
    }

    // Hints are picked by what A (and Y) actually does on the focused thing, never a blanket label.
    private void RenderLegend()
    {
        var game = FocusedGame();
        // The A hint is hidden only in the rows when no game is focused; in every other zone A
        // always does something.
        HintA.IsVisible = _zone != Zone.Rows || game is not null;
        HintA.Text = _zone switch
        {
            Zone.TopBar when _topItems[_topIndex] == SearchButton => "Search",
            Zone.TopBar when _topItems[_topIndex] == AccountButton => "Account",
            Zone.TopBar => "Open tab",
            Zone.Filters => _filterIndex < _viewModel.Filters.Count && _viewModel.Filters[_filterIndex].IsSort
                ? "Change order"
                : "Filter",
            _ => "View game",
        };
        HintY.IsVisible = game?.HasPrimaryAction == true;
        HintY.Text = game?.ActionLabel ?? string.Empty;
        // B reads "Library" wherever Back would leave the page, matching the last branch of the
        // Back handling in OnFrontKey.
        HintB.Text = _zone == Zone.Rows || _zone == FirstContentZone() ? "Library" : "Back";

        if (_viewModel.Detail is { } detail)
        {
            // In the similar zone A opens another game; elsewhere it runs this game's own action,
            // so the label follows that split.
            DetailHintA.Text = _zone == Zone.DetailSimilar ? "View game" : detail.Game.ActionLabel;
            DetailHintMove.Text = _zone switch
            {
                Zone.DetailAction when detail.HasMedia => "Screenshots & video",
                Zone.DetailMedia => "← → Browse media",
                _ => "More like this",
            };
            // The move hint is shown only when there is somewhere below the action to move to.
            DetailHintMove.IsVisible = detail.HasMedia || detail.HasSimilar;
        }
    }

    private void RenderDetailButton(bool focused)
    {
        DetailPrimary.BorderColor = focused ? Colors.White : Colors.Transparent;
        DetailPrimary.BorderWidth = focused ? 2.5 : 0;
        DetailPrimary.Shadow = FocusRing.Glow(focused ? 0.75f : 0f, 22);
        // Cancelling first stops quick focus changes from stacking scale animations; the returned
        // task is deliberately discarded.
        DetailPrimary.CancelAnimations();
        _ = DetailPrimary.ScaleToAsync(focused ? 1.06 : 1, 160, Easing.CubicOut);
    }

    // Dim the backdrop so the shelves in front stay legible: deeper outside Discover, lighter over
    // the Discover rows, and not at all over the spotlight or the detail view.
    private void RenderDim()
    {
        // Example: on Browse the target is 0.72. On Discover it is 0.55 while the rows are focused
        // and 0 on the spotlight. With the detail view open it is always 0.
        var target = _viewModel.IsDetailOpen ? 0
            : _viewModel.Tab != StoreTab.Discover ? 0.72
            : _zone == Zone.Rows ? 0.55
            : 0;
        BrowseDim.CancelAnimations();
        // Pending fades are cancelled, so the last focus change always decides the final opacity.
        _ = BrowseDim.FadeToAsync(target, 320, Easing.CubicOut);
    }
}
