/*
 * Drives a launcher screen steered by keypad or pointer. It keeps one focus zone (top bar,
 * installed tiles, development tiles or the hero's action buttons) plus a position inside the top
 * bar and the action row, and redraws focus rings and row opacity from that state. Keys come
 * through LauncherKeys while the page is visible: an open Menu takes them first, otherwise left
 * and right move inside a zone and up and down cross zones through the view model's selection.
 * Selection changes scroll, animate the hero and crossfade the backdrop. Game options are menu
 * items paired with actions, and the chosen index runs its paired action.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Alratra.Hub.ViewModels;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Services;

namespace Alratra.Hub.Views;

// The library: a top bar, the selected game as a hero over a backdrop, a row of
// installed games and a row of development builds, steered by keypad or pointer.
public partial class LibraryPage : ContentPage
{
    private readonly LibraryViewModel _viewModel;
    /// <summary>
    /// Order matters: _topIndex and Activate treat 0 as store, 1 as input test, 2 as settings and 3
    /// as account, and the pointer handlers pass the same indices.
    /// </summary>
    private readonly Border[] _topItems;
    /// <summary>
    /// Created on the first appearance and reused afterwards; started on appearing and stopped on
    /// disappearing.
    /// </summary>
    private IDispatcherTimer? _clock;
    private Zone _zone = Zone.Tiles;
    private int _topIndex;
    /// <summary>
    /// Index into VisibleActions(), which holds two or three buttons depending on UpdateButton, so
    /// it is clamped wherever it is read.
    /// </summary>
    private int _actionIndex;

    public LibraryPage(LibraryViewModel viewModel, DeviceAgent agent)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
        // Whenever the library changes elsewhere, the page loads it again.
        agent.LibraryChanged += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
        {
            if (_viewModel.LoadCommand.CanExecute(null))
                _viewModel.LoadCommand.Execute(null);
        });
        _topItems = new[] { StoreButton, InputTestButton, SettingsButton, AccountButton };
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Showing or hiding the update button changes how many actions there are, so RenderFocus
        // clamps _actionIndex and moves the ring.
        UpdateButton.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Button.IsVisible))
                RenderFocus();
        };
        SizeChanged += (_, _) => UpdateLayoutForSize();
    }

    // Narrow windows hide the account name; short ones tighten the spacing and
    // drop the hero's metadata, description and the legend.
    void UpdateLayoutForSize()
    {
        // Before the first layout the page has no positive size, so nothing is adjusted until a
        // real size arrives.
        if (Width <= 0 || Height <= 0)
            return;
        // Example: at 1280×720 the name shows and spacing stays at 16; at 1024×560 the name is
        // hidden and the compact values apply.
        AccountName.IsVisible = Width >= 1100;
        AccountButton.Padding = Width >= 1100 ? new Thickness(4, 0, 16, 0) : new Thickness(4, 0);
        var compact = Height < 600;
        LayoutRoot.RowSpacing = compact ? 8 : 16;
        TileRow.Padding = compact ? new Thickness(40, 8) : new Thickness(40, 14);
        TileRow.HeightRequest = compact ? 170 : 182;
        Hero.Spacing = compact ? 4 : 8;
        HeroTitle.FontSize = compact ? 30 : 50;
        HeroMeta.IsVisible = HeroDescription.IsVisible = !compact;
        HeroActions.Margin = compact ? new Thickness(0, 4, 0, 0) : new Thickness(0, 14, 0, 0);
        Legend.IsVisible = !compact;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        UpdateClock();
        // The ??= keeps one timer across appearances instead of adding a new one each time.
        _clock ??= CreateClock();
        _clock.Start();
        // Attached here and detached on disappearing, so only the visible library page receives
        // launcher keys.
        LauncherKeys.Attach(OnLauncherKey);
        // Each return to the page puts focus back on the row that holds the selected tile.
        SetZone(TileZone);
        Backdrop.Resume();
        if (_viewModel.LoadCommand.CanExecute(null))
            _viewModel.LoadCommand.Execute(null);
    }

    protected override void OnDisappearing()
    {
        LauncherKeys.Detach();
        // Any open menu is closed before leaving, so it can't keep holding the keypad.
        Menu.Cancel();
        _clock?.Stop();
        Backdrop.Pause();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        // Back is handled in layers: first close the menu, then leave the top bar or action row,
        // and only then let the system handle it.
        if (Menu.IsOpen)
        {
            Menu.Cancel();
            return true;
        }
        if (_zone is Zone.TopBar or Zone.Actions)
        {
            SetZone(TileZone);
            return true;
        }
        return base.OnBackButtonPressed();
    }

    private IDispatcherTimer CreateClock()
    {
        var clock = Dispatcher.CreateTimer();
        // With a 10-second tick the shown minute lags the real one by at most ten seconds.
        clock.Interval = TimeSpan.FromSeconds(10);
        clock.Tick += (_, _) => UpdateClock();
        return clock;
    }

    /// <summary>
    /// The "t" format is the current culture's short time pattern.
    /// </summary>
    private void UpdateClock() => ClockLabel.Text = DateTime.Now.ToString("t");

    /// <summary>
    /// Returning true marks the key as consumed; false lets it pass on.
    /// </summary>
    private bool OnLauncherKey(LauncherKey key)
    {
        if (Menu.IsOpen)
        {
            switch (key)
            {
                case LauncherKey.Up: Menu.Move(-1); break;
                case LauncherKey.Down: Menu.Move(1); break;
                case LauncherKey.Activate: Menu.Choose(); break;
                case LauncherKey.Back: Menu.Cancel(); break;
            }
            return true; // the menu owns the keypad until it closes
        }
        switch (key)
        {
            case LauncherKey.Left: return MoveHorizontal(-1);
            case LauncherKey.Right: return MoveHorizontal(1);
            case LauncherKey.Up: return MoveVertical(-1);
            case LauncherKey.Down: return MoveVertical(1);
            case LauncherKey.Activate:
                Activate();
                return true;
            case LauncherKey.Back:
                if (_zone is Zone.TopBar or Zone.Actions)
                {
                    SetZone(TileZone);
                    return true;
                }
                return false; // nothing to back into: leave it to the system
            case LauncherKey.Store: OpenStore(); return true;
            // The options menu runs without being awaited so the key handler returns at once.
            case LauncherKey.Options: _ = ShowOptionsAsync(); return true;
            default: return false;
        }
    }

    // Left and right stay inside the current zone; reaching an edge plays the
    // bump sound.
    private bool MoveHorizontal(int delta)
    {
        switch (_zone)
        {
            case Zone.TopBar:
                // Example: at the account item (_topIndex 3), Right clamps to 3, nothing changes,
                // the bump plays and false is returned.
                var top = Math.Clamp(_topIndex + delta, 0, _topItems.Length - 1);
                if (top == _topIndex) { UiSounds.Bump(); return false; }
                _topIndex = top;
                RenderFocus();
                return true;
            case Zone.Actions:
                var actions = VisibleActions();
                var index = Math.Clamp(_actionIndex + delta, 0, actions.Count - 1);
                if (index == _actionIndex) { UiSounds.Bump(); return false; }
                _actionIndex = index;
                RenderFocus();
                return true;
            default:
                // In the tile rows an edge still consumes the key (true) after bumping, unlike the
                // top bar and action row.
                if (!_viewModel.MoveSelection(delta)) UiSounds.Bump();
                return true;
        }
    }

    private bool MoveVertical(int delta)
    {
        switch (_zone)
        {
            // The when clauses pick direction; Up from the top bar and Down from the action row
            // fall through to default and return false.
            case Zone.TopBar when delta > 0:
                // With no installed games, Down from the top bar skips straight to the development
                // row if it can take the selection.
                if (_viewModel.Tiles.Count == 0 && _viewModel.SelectRow(true))
                {
                    SetZone(Zone.DevTiles);
                    return true;
                }
                SetZone(Zone.Tiles);
                return true;
            case Zone.Tiles when delta > 0:
                // SelectRow runs before SetZone, so the zone changes only when the development row
                // accepted the selection; otherwise Down goes to the actions, and only if a game
                // is selected.
                if (_viewModel.SelectRow(true))
                {
                    SetZone(Zone.DevTiles);
                    return true;
                }
                if (!_viewModel.HasSelection)
                    return false;
                SetZone(Zone.Actions);
                return true;
            case Zone.DevTiles when delta > 0:
                if (!_viewModel.HasSelection)
                    return false;
                SetZone(Zone.Actions);
                return true;
            case Zone.Tiles when delta < 0:
                SetZone(Zone.TopBar);
                return true;
            case Zone.DevTiles when delta < 0:
                // Up from development builds goes to the installed row when that row can take the
                // selection, or to the top bar when it can't.
                SetZone(_viewModel.SelectRow(false) ? Zone.Tiles : Zone.TopBar);
                return true;
            case Zone.Actions when delta < 0:
                SetZone(TileZone);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Derived from the selection, not stored: a development tile means DevTiles, and anything
    /// else, including no selection, means Tiles.
    /// </summary>
    private Zone TileZone => _viewModel.SelectedTile?.IsDevelopment == true ? Zone.DevTiles : Zone.Tiles;

    private void Activate()
    {
        switch (_zone)
        {
            case Zone.TopBar:
                switch (_topIndex)
                {
                    case 0: OpenStore(); break;
                    case 1: OpenInputTest(); break;
                    case 2: OpenSettings(); break;
                    // Any index from 3 upwards opens the account.
                    default: OpenAccount(); break;
                }
                break;
            case Zone.Actions:
                var actions = VisibleActions();
                // Clamped again in case the update button vanished since the index was last set.
                var button = actions[Math.Clamp(_actionIndex, 0, actions.Count - 1)];
                // The ··· button opens the options menu directly rather than going through a
                // command.
                if (ReferenceEquals(button, MoreButton))
                {
                    _ = ShowOptionsAsync();
                    break;
                }
                if (button.IsEnabled && button.Command?.CanExecute(null) == true)
                    button.Command.Execute(null);
                break;
            default:
                // A tile that can't be played still opens its options when Activate is pressed, so
                // management stays reachable.
                if (_viewModel.PlaySelectedCommand.CanExecute(null))
                    _viewModel.PlaySelectedCommand.Execute(null);
                else if (_viewModel.HasSelection)
                    _ = ShowOptionsAsync();
                break;
        }
    }

    private void SetZone(Zone zone)
    {
        _zone = zone;
        if (zone == Zone.Actions)
        {
            var actions = VisibleActions();
            // Entering the action row lands on Play when it is enabled, otherwise on the last
            // button. Example: Play disabled with update visible gives [Play, Update, More] and
            // index 2, the ··· button.
            _actionIndex = PlayButton.IsEnabled ? 0 : actions.Count - 1;
        }
        RenderFocus();
    }

    private List<Button> VisibleActions()
    {
        // Built in left-to-right screen order, which left and right movement and _actionIndex
        // follow.
        var actions = new List<Button> { PlayButton };
        if (UpdateButton.IsVisible)
            actions.Add(UpdateButton);
        actions.Add(MoreButton); // the ··· button is always there
        return actions;
    }

    /// <summary>
    /// Every focus ring is recomputed from the zone and indices, so callers only change state and
    /// call this.
    /// </summary>
    private void RenderFocus()
    {
        for (var i = 0; i < _topItems.Length; i++)
            FocusRing.Apply(_topItems[i], _zone == Zone.TopBar && i == _topIndex);
        var actions = VisibleActions();
        // Keeps the index valid after the update button hides, for example index 2 in a two-button
        // row becomes 1.
        _actionIndex = Math.Clamp(_actionIndex, 0, actions.Count - 1);
        foreach (var button in new[] { PlayButton, UpdateButton, MoreButton })
            FocusRing.Apply(button, _zone == Zone.Actions && ReferenceEquals(actions[_actionIndex], button));
        // Rows outside focus are dimmed to 0.55, so in the top bar or action row both tile rows
        // appear dimmed.
        TileRow.Opacity = _zone == Zone.Tiles ? 1 : 0.55;
        DevTileRow.Opacity = _zone == Zone.DevTiles ? 1 : 0.55;
    }

    private void FocusTop(int index)
    {
        // Pointer hover moves focus straight into the top bar without going through SetZone.
        _zone = Zone.TopBar;
        _topIndex = index;
        RenderFocus();
    }

    // A selection change follows the tile's row, redraws the focus, scrolls the
    // tile into view, replays the hero's entrance and crossfades the backdrop to
    // the tile's cover.
    private async void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only reacts to a new SelectedTile that is not null.
        if (e.PropertyName != nameof(LibraryViewModel.SelectedTile) || _viewModel.SelectedTile is not { } tile)
            return;
        // An async void handler has no caller to receive errors, so failures in scrolling or
        // animation are caught here.
        try
        {
            // The zone follows the row of the new selection only while focus is in a tile row; the
            // top bar and action row keep their zone.
            if (_zone is Zone.Tiles or Zone.DevTiles && _zone != TileZone)
                _zone = TileZone;
            if (_zone is Zone.Tiles or Zone.DevTiles or Zone.Actions)
                RenderFocus();
            ScrollIntoView(tile);
            var cover = tile.CoverPath;
            // The hero entrance and the backdrop crossfade run at the same time; a tile without a
            // cover passes a null image and null path.
            await Task.WhenAll(ShowHeroAsync(), Backdrop.ShowAsync(
                cover is null ? null : ImageSource.FromFile(cover), cover));
        }
        catch (Exception)
        {
        }
    }

    // Tiles sit where their library list is, so the focused one is looked up
    // in that row rather than the other.
    private void ScrollIntoView(GameTileViewModel tile)
    {
        var row = tile.IsDevelopment ? DevTileRow : TileRow;
        var scroller = tile.IsDevelopment ? DevTileScroller : TileScroller;
        // RowOf gives the list the tile belongs to; its index must also fall within the row's
        // children before one is picked to scroll to.
        var index = _viewModel.RowOf(tile).IndexOf(tile);
        if (index >= 0 && index < row.Children.Count && row.Children[index] is Element child)
            scroller.ScrollToAsync(child, ScrollToPosition.MakeVisible, true);
    }

    private Task ShowHeroAsync()
    {
        // Cancelling first restarts the entrance cleanly when the selection changes quickly: the
        // hero starts invisible 14 units low, fades in over 380 ms and slides up over 420 ms.
        Hero.CancelAnimations();
        Hero.Opacity = 0;
        Hero.TranslationX = 0;
        Hero.TranslationY = 14;
        return Task.WhenAll(
            Hero.FadeToAsync(1, 380, Easing.CubicOut),
            Hero.TranslateToAsync(0, 0, 420, Easing.CubicOut));
    }

    private void OnStoreTapped(object? sender, TappedEventArgs e) => OpenStore();
    private void OnStorePointerEntered(object? sender, PointerEventArgs e) => FocusTop(0);
    private void OnInputTestTapped(object? sender, TappedEventArgs e) => OpenInputTest();
    private void OnInputTestPointerEntered(object? sender, PointerEventArgs e) => FocusTop(1);
    private void OnSettingsTapped(object? sender, TappedEventArgs e) => OpenSettings();
    private void OnSettingsPointerEntered(object? sender, PointerEventArgs e) => FocusTop(2);
    private void OnAccountTapped(object? sender, TappedEventArgs e) => OpenAccount();
    private void OnAccountPointerEntered(object? sender, PointerEventArgs e) => FocusTop(3);

    private void OpenStore() => Navigate("store");
    private void OpenInputTest() => Navigate("inputtest");
    private void OpenSettings() => Navigate("settings");
    private void OpenAccount() => Navigate("account");

    /// <summary>
    /// async void because tap handlers and key handlers call it without awaiting; navigation errors
    /// are caught so they stay inside this method.
    /// </summary>
    private async void Navigate(string route)
    {
        try
        {
            await Shell.Current.GoToAsync(route);
        }
        catch (Exception)
        {
        }
    }

    private void OnMoreClicked(object? sender, EventArgs e) => _ = ShowOptionsAsync();

    // A game's management moved off its tile: the options live on the ··· button.
    private async Task ShowOptionsAsync()
    {
        // No selection, or a menu already open, means nothing happens, so repeated presses don't
        // stack menus.
        if (_viewModel.SelectedTile is not { } tile || Menu.IsOpen)
            return;
        var options = new List<(HubMenuItem Item, Func<Task> Action)>();
        if (tile.IsDevelopment)
        {
            await ShowDevOptionsAsync(tile);
            return;
        }
        // Play is left out while the game is updating.
        if (tile.CanLaunch && !tile.IsUpdating)
            options.Add((new HubMenuItem("Play", "Start the game"), () => _viewModel.PlaySelectedCommand.ExecuteAsync(null)));
        if (tile.HasUpdate)
            options.Add((new HubMenuItem(tile.UpdateLabel, "Download and install the newer version from the marketplace"), () => _viewModel.UpdateSelectedCommand.ExecuteAsync(null)));
        options.Add((new HubMenuItem("Details", "Developer, version, package id and install folder"), () => ShowDetailsAsync(tile)));
        options.Add((new HubMenuItem("Delete saved data", "Erase the progress and settings this game stored on this device", IsDestructive: true), () => ClearSavedDataAsync(tile)));
        // Uninstall is listed but disabled during an update.
        options.Add((new HubMenuItem("Uninstall", "Remove the game from this device. Saved data is kept", IsDestructive: true, IsEnabled: !tile.IsUpdating), () => UninstallAsync(tile)));
        // Cancel maps to a no-op so every menu index has an action.
        options.Add((new HubMenuItem("Cancel"), () => Task.CompletedTask));
        var choice = await Menu.ShowAsync(tile.Name, tile.Subtitle, options.Select(o => o.Item).ToList());
        // A null choice means the menu was dismissed without picking anything.
        if (choice is { } index)
            await options[index].Action();
    }

    private async Task ShowDevOptionsAsync(GameTileViewModel tile)
    {
        var options = new List<(HubMenuItem Item, Func<Task> Action)>();
        if (tile.CanLaunch)
            options.Add((new HubMenuItem("Play", "Start the development build from your folder"),
                () => _viewModel.PlaySelectedCommand.ExecuteAsync(null)));
        if (tile.CanPublish)
            options.Add((new HubMenuItem("Publish to marketplace", "Upload v" + tile.Game.Version + " from your folder to the marketplace for review", IsEnabled: !_viewModel.IsPublishing),
                () => PublishAsync(tile)));
        // Offered only when a Store-installed version conflicts with the development build.
        if (tile.Conflict is { } blocking)
            options.Add((new HubMenuItem("Uninstall Store version", "Remove v" + blocking.Version + " from the Store so your build can start. Saved data is kept", true),
                () => UninstallStoreVersionAsync(tile)));
        options.Add((new HubMenuItem("Details", "Manifest, folder, and why the game can't start"), () => ShowDetailsAsync(tile)));
        options.Add((new HubMenuItem("Reload folder", "Read the developer folder again"), () => _viewModel.LoadCommand.ExecuteAsync(null)));
        // Deleting saved data is not offered while the build is blocked.
        if (!tile.IsBlocked)
            options.Add((new HubMenuItem("Delete saved data", "Erase the progress and settings this game stored on this device", IsDestructive: true), () => ClearSavedDataAsync(tile)));
        options.Add((new HubMenuItem("Cancel"), () => Task.CompletedTask));
        var choice = await Menu.ShowAsync(tile.Name, tile.Subtitle, options.Select(o => o.Item).ToList());
        if (choice is { } index)
            await options[index].Action();
    }

    private async Task PublishAsync(GameTileViewModel tile)
    {
        // The title and the server going in are visible, so nobody publishes a
        // build to the wrong marketplace.
        var version = tile.Game.Version;
        var choice = await Menu.ShowAsync(
            $"Publish {tile.Name} v{version}?",
            $"Your build is packaged from {tile.Game.InstallPath} and uploaded to {_viewModel.MarketplaceServer}. " +
            "Players see it only after a marketplace admin approves it.",
            new[]
            {
                new HubMenuItem("Upload and submit for review", "The version goes straight to the review queue"),
                new HubMenuItem("Upload as draft", "Check it on the developer portal first, and submit it from there"),
                new HubMenuItem("Cancel")
            });
        // Index 0 submits for review and 1 uploads a draft; Cancel or a dismissed menu stops here.
        if (choice is not (0 or 1))
            return;
        // choice == 0 tells the view model whether to submit for review.
        var result = await _viewModel.PublishAsync(tile, choice == 0);
        // The result message comes first, followed by each detail as a bulleted line.
        var lines = new[] { result.Message }.Concat(result.Details.Select(d => "• " + d)).ToList();
        if (!result.Succeeded)
        {
            await Menu.ShowMessageAsync(tile.Name + " was not published", string.Join("\n", lines));
            return;
        }
        var detail = await Menu.ShowAsync(
            "Uploaded",
            string.Join("\n", lines) + "\nRelease notes, screenshots and the review status are on the developer portal.",
            new[]
            {
                new HubMenuItem("Open developer portal", "Opens the title's page on the marketplace website"),
                new HubMenuItem("Close")
            },
            1);
        // Only the first button opens the portal; TryOpenAsync's result is ignored.
        if (detail == 0)
            await Microsoft.Maui.ApplicationModel.Launcher.Default.TryOpenAsync(
                _viewModel.DeveloperPortalUrl(tile.Game.Id));
    }

    private async Task UninstallStoreVersionAsync(GameTileViewModel tile)
    {
        // The conflict is read again here because it may have cleared since the menu was built.
        if (tile.Conflict is not { } game)
            return;
        if (!await Menu.ConfirmAsync(
                "Uninstall the Store version?",
                game.Name + " v" + game.Version + " from the Store will be removed from this device, " +
                "so your development build can start. Saved data is kept, and you can install it again from the Store.",
                "Uninstall", destructive: true))
            return;
        await _viewModel.UninstallStoreVersionAsync(tile);
    }

    private Task ShowDetailsAsync(GameTileViewModel tile)
    {
        var game = tile.Game;
        // Optional lines are null when they don't apply and are dropped by the filter below,
        // together with blank ones.
        var lines = new[]
        {
            game.Description,
            "Developer: " + (game.DeveloperName ?? "Unknown"),
            "Version: " + game.Version,
            "Package id: " + game.Id,
            "Folder: " + game.InstallPath,
            tile.IsDevelopment ? "In development: runs from your developer folder." : null,
            tile.BlockedText,
            tile.IsBlocked || game.CanLaunch ? null : "This game has no entry file and can't be started."
        };
        return Menu.ShowMessageAsync(game.Name, string.Join("\n", lines.Where(l => !string.IsNullOrWhiteSpace(l))));
    }

    private async Task ClearSavedDataAsync(GameTileViewModel tile)
    {
        if (!await Menu.ConfirmAsync(
                "Delete saved data?",
                "Progress, settings and high scores of " + tile.Name +
                " on this device will be erased for every player. The game stays installed.",
                "Delete saved data", destructive: true))
            return;
        await _viewModel.ClearSavedDataAsync(tile);
    }

    private async Task UninstallAsync(GameTileViewModel tile)
    {
        var sure = await Menu.ConfirmAsync(
            "Uninstall this game?",
            tile.Name + " will be removed from this device. Saved data is kept, and you can install it again from the Store.",
            "Uninstall",
            destructive: true);
        // The second check holds the view model's result, so focus moves back to the installed row
        // only after a confirmed and successful uninstall.
        if (sure)
            sure = await _viewModel.UninstallAsync(tile);
        if (sure)
            SetZone(Zone.Tiles);
    }

    /// <summary>
    /// The four focus areas, from top to bottom: top bar, installed row, development row, hero
    /// actions.
    /// </summary>
    private enum Zone
    {
        TopBar,
        Tiles,
        DevTiles,
        Actions
    }
}
