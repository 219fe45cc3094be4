/*
 * Exercises the store page in a running hub against the shared marketplace fixture, whose
 * catalogue Seed extends once with three packaged games plus media for Chess. Publish builds each
 * game as a zip holding a JSON manifest and the files it names, then publishes it as the seed
 * developer. Tests open the store by route, wait for loading to end, then drive tabs, filter
 * chips, search, the detail panel and installs. They act through keys, a virtual gamepad and
 * direct runs of tap commands, and check the view model's rows, tabs and labels. UI objects are
 * read and changed inside run.Hub.Invoke, and asynchronous effects are awaited with UntilAsync.
 */
using System.IO.Compression;
using System.Text.Json;
using Alratra.Hub.Controls;
using Alratra.Hub.Core.Store;
using Alratra.Hub.ViewModels;
using Alratra.Hub.Views;
using Alratra.Marketplace;
using Microsoft.AspNetCore.Http;
using Windows.Devices.Input;
using Windows.Gaming.Input;
using Windows.System;

namespace Alratra.Hub.Tests;

/// <summary>The store page as the app builds it (route <c>store</c>), against the stand-in with a few more games.</summary>
[Collection(HubCollection.Name)]
public class StoreTests(MarketplaceFixture server)
{
    /// <summary>
    /// Shared by every test in the class, so concurrent Seed calls publish one at a time.
    /// </summary>
    private static readonly Lock Seeding = new();

    // Chess and Go Board share a category (similar games); Chess has an intro video and two screenshots.
    private void Seed()
    {
        lock (Seeding)
        {
            // Chess is published first, so finding it means the seed already ran against this
            // fixture's state.
            if (server.State.GetGame(server.Url, "dev.store.chess") is not null) return;
            Publish(server.State, "dev.store.chess", "Chess", "1.0.0", ["board", "strategy"], players: 2);
            Publish(server.State, "dev.store.go", "Go Board", "1.0.0", ["board"], players: 2);
            Publish(server.State, "dev.store.quest", "Quoll Quest", "1.0.0", ["adventure"]);
            // Each media file is a five-byte body under the form field "files". The detail test
            // expects the .mp4 to become the intro and the .png files the screenshots.
            IFormFile Media(string name) => new FormFile(new MemoryStream("media"u8.ToArray()), 0, 5, "files", name);
            // GetAwaiter().GetResult() waits synchronously because C# does not allow await inside
            // a lock block.
            server.State.AddMediaAsync(MarketplaceState.SeedDeveloper, "dev.store.chess", "1.0.0",
                [Media("intro.mp4"), Media("shot1.png"), Media("shot2.png")]).GetAwaiter().GetResult();
        }
    }

    private static void Publish(MarketplaceState state, string id, string name, string version, string[] categories, int players = 1)
    {
        using var temp = new TempDir();
        using (var zip = ZipFile.Open(temp["game.zip"], ZipArchiveMode.Create))
        {
            // Serialized as manifest.json. players.max is 2 for the board games, and the en/fr
            // languages show in the detail panel as language names.
            var manifest = new { id, name, version, entry = "index.html", icon = "icon.png", cover = "cover.jpg", description = $"About {name}.", categories,
                languages = new[] { "en", "fr" }, orientation = "landscape", developer = new { name = "Store Tests", website = "https://example.org" },
                players = new { min = 1, max = players }, requirements = new { required = new[] { "keyboard" } } };
            // The entry, icon and cover files only need to exist under the names the manifest
            // gives; their contents are a few characters of text.
            foreach (var (path, text) in new[] { ("manifest.json", JsonSerializer.Serialize(manifest)), ("index.html", "<html></html>"), ("icon.png", "png"), ("cover.jpg", "jpg") })
                using (var writer = new StreamWriter(zip.CreateEntry(path).Open()))
                    writer.Write(text);
        }
        // Published with submit set, and the later tests find the game in the catalogue listings.
        state.Publish(MarketplaceState.SeedDeveloper, temp["game.zip"], submit: true, releaseNotes: null);
    }

    private static async Task<(StorePage Page, StoreViewModel Vm)> OpenStore(HubRun run)
    {
        var page = await run.OpenAsync<StorePage>(StorePage.Route);
        // BindingContext is read on the UI thread.
        var vm = run.Hub.Invoke(() => (StoreViewModel)page.BindingContext);
        // Loading can end in rows or in an error, so the wait also ends when the load fails,
        // instead of running until it times out.
        await run.UntilAsync(() => !vm.IsLoading && (vm.Rows.Count > 0 || vm.HasError));
        return (page, vm);
    }

    /// <summary>
    /// Flattens every row's tiles into game names in display order. A game on two shelves appears
    /// twice, which is why one caller uses Distinct.
    /// </summary>
    private static string[] Shown(StoreViewModel vm) => [.. vm.Rows.SelectMany(r => r.Items).Select(t => t.Game.Name)];

    private static T Named<T>(StorePage page, string name) where T : Element => page.FindByName<T>(name);

    private static void Tap(View view)
    {
        // Runs the first tap recognizer's command with its parameter, as a real tap would. Callers
        // invoke it on the UI thread.
        var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().First();
        tap.Command.Execute(tap.CommandParameter);
    }

    // A card on the shelves: the first click selects it, the second opens it (a desktop).
    private static async Task OpenDetail(HubRun run, StorePage page, StoreViewModel vm, string name)
    {
        // Searches under RowsHost for the tappable view whose tile is the named game, and looks it
        // up again for each tap.
        View Card() => run.Find<View>(Named<VerticalStackLayout>(page, "RowsHost"),
            v => v.GestureRecognizers.Count > 0 && v.BindingContext is StoreTile tile && tile.Game.Name == name);
        run.Hub.Invoke(() => Tap(Card()));
        // The second tap is skipped if the first one already opened the detail, so the helper
        // works either way.
        run.Hub.Invoke(() => { if (vm.Detail is null) Tap(Card()); });
        // Waits until the detail exists and has finished loading.
        await run.UntilAsync(() => vm.Detail is { IsLoading: false });
    }

    private static void Search(HubRun run, StorePage page, string text) => run.Hub.Invoke(() =>
    {
        // A physical keyboard types into the search box and Enter completes it.
        var entry = Named<Entry>(page, "SearchEntry");
        // Sets the text and raises Completed, as pressing Enter would.
        entry.Text = text;
        entry.SendCompleted();
    });

    [Fact]
    public async Task Discover_rotates_its_spotlight_over_the_shelves_and_tabs_switch_by_key_controller_and_tap()
    {
        Seed();
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await OpenStore(run);

        var first = run.Hub.Invoke(() =>
        {
            Assert.Equal(StoreTab.Discover, vm.Tab);
            Assert.True(Named<Grid>(page, "SpotlightView").IsVisible);
            // The spotlight needs at least two items for its rotation to be visible.
            Assert.True(vm.Spotlight.Count > 1);
            Assert.Contains(vm.Rows, r => r.Title == "New arrivals");
            Assert.Contains(vm.Rows, r => r.Title == "Most popular");
            return vm.CurrentSpotlight;
        });
        // The spotlight must move on by itself, with no input.
        await run.UntilAsync(() => vm.CurrentSpotlight != first);

        // Browse (a key) lists the whole catalogue.
        var all = server.State.ListGames(server.Url, null, null, "name", 1, 100).Items.Select(g => g.Name).Order().ToArray();
        run.Hub.PressKey(VirtualKey.PageDown);
        // Both lists are ordered before comparing, so only the contents are checked here and not
        // Browse's sort.
        await run.UntilAsync(() => vm.Tab == StoreTab.Browse && Shown(vm).Order().SequenceEqual(all));

        // Installed (the controller's right shoulder) has nothing yet; a tap goes back to Discover.
        var pad = run.Hub.Invoke(() => Gamepad.Connect());
        // The press runs through the virtual pad. Disconnecting in finally makes sure a failed
        // press does not leave the pad connected.
        try { await run.PressAsync(pad, GamepadButtons.RightShoulder); }
        finally { run.Hub.Invoke(pad.Disconnect); }
        await run.UntilAsync(() => vm.Tab == StoreTab.Installed && vm.IsTabEmpty && vm.EmptyTitle == "Nothing installed yet");
        run.Hub.Invoke(() => Tap(Named<Border>(page, "DiscoverTab")));
        await run.UntilAsync(() => vm.Tab == StoreTab.Discover && vm.Rows.Count > 0);
    }

    [Fact]
    public async Task The_catalogue_is_cached_per_server()
    {
        using var temp = new TempDir();
        // A second marketplace on a port the system picks, with its own package folder, holding
        // only Lone.
        var other = MarketplaceServer.Build(["--urls", "http://127.0.0.1:0", "--package-folder", temp["store"]]);
        await other.StartAsync();
        Publish(other.Services.GetRequiredService<MarketplaceState>(), "dev.other.lone", "Lone", "1.0.0", ["arcade"]);
        using var run = HubRun.Start(server, HubRun.Profile());
        var session = run.Service<StoreSession>();
        // Points the session at that server before the store first opens, so the first listing and
        // its cache come from it.
        await run.Hub.RunAsync(() => session.SetServerUrlAsync(other.Urls.First()));
        var (_, vm) = await OpenStore(run);
        // Distinct because Lone can appear on several shelves.
        Assert.Equal(["Lone"], run.Hub.Invoke(() => Shown(vm).Distinct().ToArray()));

        async Task<StoreViewModel> Revisit()
        {
            // Going back and opening the route again gives a fresh view model, which must show
            // what was stored from the earlier visit.
            await run.GoToAsync("..");
            return (await OpenStore(run)).Vm;
        }

        // That server goes away: the next visit shows what it listed last, and why it is not fresh.
        await other.DisposeAsync();
        vm = await Revisit();
        // The refresh failed (HasError), yet the page is not offline, and the cached Lone is still
        // shown.
        run.Hub.Invoke(() => Assert.True(vm.HasError && !vm.IsOffline && Shown(vm).Contains("Lone")));

        // Another server's visit never shows it.
        await run.Hub.RunAsync(() => session.SetServerUrlAsync("http://127.0.0.1:9"));
        vm = await Revisit();
        // Nothing is listed, although Lone is cached for the other server's address.
        run.Hub.Invoke(() => Assert.True(vm.IsOffline && Shown(vm).Length == 0));
    }

    [Fact]
    public async Task Category_chips_narrow_Browse_and_the_sort_chip_cycles_name_newest_popular()
    {
        Seed();
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await OpenStore(run);
        run.Hub.Invoke(() => Tap(Named<Border>(page, "BrowseTab")));
        await run.UntilAsync(() => vm.Tab == StoreTab.Browse && vm.Rows.Count > 0);
        // Chip returns the first filter pill whose FilterChip context matches the given test.
        View Chip(Func<FilterChip, bool> which) =>
            Named<HorizontalStackLayout>(page, "FilterPills").Children.OfType<View>().First(c => which((FilterChip)c.BindingContext));

        // Board has exactly Chess and Go Board, and the title shows the category capitalized.
        run.Hub.Invoke(() => Tap(Chip(c => c.Category == "board")));
        await run.UntilAsync(() => vm.BrowseTitle == "Board" && Shown(vm).Order().SequenceEqual(["Chess", "Go Board"]));
        // The chip with no category that is not the sort chip is the one for all games.
        run.Hub.Invoke(() => Tap(Chip(c => c.Category is null && !c.IsSort)));
        await run.UntilAsync(() => vm.BrowseTitle == "All games" && Shown(vm).Length > 2);

        // An order check for each sort mode: newest and popular descend by publish time and by
        // downloads, name ascends ignoring case; ties pass.
        var sorted = new Dictionary<StoreSort, Func<StoreGameViewModel, StoreGameViewModel, bool>>
        {
            [StoreSort.Newest] = (a, b) => a.Game.PublishedAt >= b.Game.PublishedAt,
            [StoreSort.Popular] = (a, b) => a.Game.DownloadCount >= b.Game.DownloadCount,
            [StoreSort.Name] = (a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name) <= 0,
        };
        var cycle = new List<string>();
        // Taps the sort chip once per entry, three times in all. sorted[vm.Sort] then checks the
        // order that the tap produced.
        foreach (var _ in sorted)
            run.Hub.Invoke(() =>
            {
                Tap(Chip(c => c.IsSort));
                var games = vm.Rows.SelectMany(r => r.Items).Select(t => t.Game).ToList();
                // Every adjacent pair of games must pass the check for the current sort.
                Assert.True(games.Zip(games.Skip(1)).All(p => sorted[vm.Sort](p.First, p.Second)), $"not in {vm.Sort} order");
                cycle.Add(vm.Filters.Single(c => c.IsSort).Label);
            });
        // Three taps end on A–Z, which means the cycle started on A–Z and runs Newest, Popular,
        // A–Z.
        Assert.Equal(["Sort: Newest", "Sort: Popular", "Sort: A–Z"], cycle);
    }

    [Fact]
    public async Task Search_on_the_on_screen_keyboard_or_a_physical_one_lands_its_results_on_Browse()
    {
        Seed();
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await OpenStore(run);

        // No physical keyboard: the controller's X opens the on-screen one, A types the key it
        // starts on (a capital Q) and Start searches.
        KeyboardCapabilities.Present = false;
        var pad = run.Hub.Invoke(() => Gamepad.Connect());
        try
        {
            await run.PressAsync(pad, GamepadButtons.X);
            await run.UntilAsync(() => Named<OnScreenKeyboard>(page, "KeyboardOverlay").IsOpen);
            await run.PressAsync(pad, GamepadButtons.A);
            await run.PressAsync(pad, GamepadButtons.Menu);
        }
        finally
        {
            KeyboardCapabilities.Present = true;
            run.Hub.Invoke(pad.Disconnect);
        }
        // The title puts the typed text in curly quotes. Quoll Quest matches "Q" and Chess does
        // not.
        await run.UntilAsync(() => vm.Tab == StoreTab.Browse && !vm.IsLoading && vm.BrowseTitle == "Results for “Q”"
            && Shown(vm).Contains("Quoll Quest") && !Shown(vm).Contains("Chess"));

        run.Hub.Invoke(() => Tap(Named<Border>(page, "DiscoverTab")));
        await run.UntilAsync(() => vm.Tab == StoreTab.Discover && vm.Rows.Count > 0);
        // A physical-keyboard search started on Discover also moves to Browse.
        Search(run, page, "chess");
        await run.UntilAsync(() => vm.Tab == StoreTab.Browse && !vm.IsLoading && Shown(vm).SequenceEqual(["Chess"]));
    }

    [Fact]
    public async Task Clearing_the_search_or_searching_for_nothing_shows_the_whole_catalogue_on_Browse()
    {
        Seed();
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await OpenStore(run);
        // The caption is the catalogue's total followed by the plural "titles".
        var whole = $"{server.State.ListGames(server.Url, null, null, "name", 1, 100).Total} titles";

        Search(run, page, "chess");
        // A single match uses the singular "1 title".
        await run.UntilAsync(() => !vm.IsLoading && vm.BrowseCaption == "1 title");
        // The clear control is the tappable label inside the SearchButton border.
        run.Hub.Invoke(() => Tap(run.Find<Label>(Named<Border>(page, "SearchButton"), l => l.GestureRecognizers.Count > 0)));
        await run.UntilAsync(() => !vm.IsLoading && vm.SearchText == null && vm.BrowseTitle == "All games" && vm.BrowseCaption == whole);

        Search(run, page, "chess");
        await run.UntilAsync(() => !vm.IsLoading && vm.BrowseCaption == "1 title");
        run.Hub.Invoke(() => Tap(Named<Border>(page, "DiscoverTab")));
        await run.UntilAsync(() => vm.Tab == StoreTab.Discover && vm.Rows.Count > 0);
        // An empty search from Discover works like clearing: Browse shows the whole catalogue.
        Search(run, page, "");
        await run.UntilAsync(() => vm.Tab == StoreTab.Browse && !vm.IsLoading && vm.BrowseTitle == "All games" && vm.BrowseCaption == whole);
    }

    [Fact]
    public async Task Opening_a_game_loads_its_detail_the_media_strip_selects_and_back_closes_it()
    {
        Seed();
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await OpenStore(run);
        await OpenDetail(run, page, vm, "Chess");

        var detail = run.Hub.Invoke(() => vm.Detail!);
        run.Hub.Invoke(() =>
        {
            Assert.True(Named<Grid>(page, "DetailView").IsVisible);
            Assert.Equal("About Chess.", detail.Game.Description);
            // Each language appears as its name in that language, joined with a comma.
            Assert.Equal("English, Français", detail.Languages);
            Assert.Equal("Landscape", detail.Orientation);
            Assert.Equal("https://example.org", detail.Website);
            // Media keep the order in which they were uploaded, and the last segment of each URL
            // is the file name.
            Assert.Equal(["intro.mp4", "shot1.png", "shot2.png"], detail.Media.Select(m => m.Url.Split('/')[^1]));
            Assert.True(detail.Media[0].IsIntro);
            Assert.Equal(detail.Media[0].Url, Named<VideoView>(page, "IntroVideo").Url);
            Assert.Equal(3, Named<HorizontalStackLayout>(page, "MediaHost").Children.Count);
            // Go Board shares the board category, so it is among the similar games.
            Assert.Contains(detail.Similar.Items, t => t.Game.Name == "Go Board");
        });

        // Down to the strip plays the intro on the stage; Right moves to a screenshot; a tap picks another.
        run.Hub.PressKey(VirtualKey.Down);
        // Focusing the intro puts the video on the stage.
        run.Hub.Invoke(() => Assert.True(detail.Media[0].IsFocused && Named<VideoView>(page, "StageVideo").IsVisible));
        run.Hub.PressKey(VirtualKey.Right);
        // Moving to a screenshot hides the stage video.
        run.Hub.Invoke(() => Assert.True(detail.CurrentMedia == detail.Media[1] && !Named<VideoView>(page, "StageVideo").IsVisible));
        // The third child of the strip is media index 2, the second screenshot.
        run.Hub.Invoke(() => Tap((View)Named<HorizontalStackLayout>(page, "MediaHost").Children[2]));
        run.Hub.Invoke(() => Assert.Same(detail.Media[2], detail.CurrentMedia));

        // Escape closes the detail and hides its view.
        run.Hub.PressKey(VirtualKey.Escape);
        await run.UntilAsync(() => vm.Detail == null && !Named<Grid>(page, "DetailView").IsVisible);
    }

    [Fact]
    public async Task Install_opens_sign_in_when_signed_out_then_installs_with_progress_and_Play_opens_the_game()
    {
        Seed();
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await OpenStore(run);
        await OpenDetail(run, page, vm, "Quoll Quest");
        var game = run.Hub.Invoke(() => vm.Detail!.Game);

        // Enter triggers the detail's primary action, which opens sign-in while signed out.
        run.Hub.PressKey(VirtualKey.Enter);
        await run.PageAsync<SignInPage>();
        // Nothing was installed or started installing while signed out.
        Assert.False(run.Hub.Invoke(() => game.IsOnDevice || game.IsInstalling));
        await run.SignInAsync();
        // Going back from sign-in returns to the store, where Enter installs the same game from
        // the detail.
        await run.GoToAsync("..");
        await run.PageAsync<StorePage>();

        var steps = new List<string>();
        // Subscribes on the UI thread and records every non-null progress text, so a short-lived
        // step is not missed between polls.
        run.Hub.Invoke(() => game.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(game.ProgressText) && game.ProgressText is { } text) steps.Add(text);
        });
        run.Hub.PressKey(VirtualKey.Enter);
        await run.UntilAsync(() => game.CanPlay && steps.Contains("Installing…"));
        // After the install the primary button reads Play, and pressing it opens the game page.
        Assert.Equal("Play", run.Hub.Invoke(() => Named<Button>(page, "DetailPrimary").Text));

        run.Hub.PressKey(VirtualKey.Enter);
        await run.PageAsync<GamePage>();
    }

    [Fact]
    public async Task A_newer_catalogue_version_is_a_pending_update_on_Installed_and_the_action_updates_it()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        // Signs in from the library, installs 1.0.0 directly through the installer, then publishes
        // 1.1.0 so the installed copy is behind.
        await run.PageAsync<LibraryPage>();
        await run.SignInAsync();
        Publish(server.State, "dev.store.updater", "Updater", "1.0.0", ["puzzle"]);
        await run.Hub.RunAsync(() => run.Service<StoreInstaller>().InstallLatestAsync("dev.store.updater"));
        Publish(server.State, "dev.store.updater", "Updater", "1.1.0", ["puzzle"]);

        var (page, vm) = await OpenStore(run);
        run.Hub.Invoke(() => Tap(Named<Border>(page, "InstalledTab")));
        await run.UntilAsync(() => vm.Tab == StoreTab.Installed && vm.Rows.Count > 0);
        run.Hub.Invoke(() =>
        {
            // Pending updates come first on the Installed tab, with the action label naming the
            // new version.
            Assert.Equal("Updates available", vm.Rows[0].Title);
            Assert.Equal("Update to v1.1.0", Assert.Single(vm.Rows[0].Items).Game.ActionLabel);
            Assert.Equal(1, vm.UpdateCount);
        });

        await OpenDetail(run, page, vm, "Updater");
        run.Hub.PressKey(VirtualKey.Enter);
        // Enter on the detail installs 1.1.0, and the pending-update count drops to zero.
        await run.UntilAsync(() => vm.Detail!.Game is { InstalledVersion: "1.1.0", CanPlay: true } && vm.UpdateCount == 0);
    }
}
