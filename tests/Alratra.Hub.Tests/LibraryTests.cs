/*
 * Drives the library page of a running hub end to end: games are installed through the package
 * installer or written into a developer folder, the view model is reloaded, and the page is
 * steered with key presses, a virtual gamepad, taps and menu clicks. Menus are read through named
 * elements of the page's overlay, and every read of page or view model state goes through the
 * hub's main-loop invoke. Many steps wait by polling, since loading, marketplace calls and menu
 * opening finish asynchronously; each test starts its own hub and data folder.
 */
using System.Text;
using System.Text.Json;
using Alratra.Contracts.Api;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Services;
using Alratra.Hub.ViewModels;
using Alratra.Hub.Views;
using Windows.Gaming.Input;
using Windows.System;

namespace Alratra.Hub.Tests;

[Collection(HubCollection.Name)]
public class LibraryTests(MarketplaceFixture server)
{
    /// <summary>
    /// The art files hold placeholder text, not image data; only their names and paths are checked.
    /// </summary>
    private static readonly (string, string)[] Art = [("cover.png", "png"), ("icon.png", "png")];

    /// <summary>
    /// Passing icon: false writes a null icon, which the publish test relies on to make the
    /// marketplace reject a game.
    /// </summary>
    private static string Manifest(string id, string version, bool icon = true) => JsonSerializer.Serialize(new
    {
        id, name = id, version, entry = "index.html", cover = "cover.png", icon = icon ? "icon.png" : null,
        requirements = new { required = new[] { "keyboard" } },
    });

    // A package as the installer reads it; entry=false leaves the entry file out.
    private static PackageFile[] Package(string id, string version, bool entry = true) =>
        [.. Art.Append(("manifest.json", Manifest(id, version))).Concat(entry ? [("index.html", "<html></html>")] : [])
            .Select(f => new PackageFile(f.Item1, () => new MemoryStream(Encoding.UTF8.GetBytes(f.Item2))))];

    // A game in the developer folder: <folder>/<dir>/<version>/.
    private static void DevGame(string folder, string dir, string id, string version, bool icon = true)
    {
        // Creates the whole <folder>/<dir>/<version> chain in one call and returns its absolute
        // path.
        var path = Directory.CreateDirectory(Path.Combine(folder, dir, version)).FullName;
        // Folder games always get an entry file, unlike packages, so they are launchable unless
        // blocked by another problem.
        foreach (var (name, text) in Art.Append(("manifest.json", Manifest(id, version, icon))).Append(("index.html", "<html></html>")))
            File.WriteAllText(Path.Combine(path, name), text);
    }

    /// <summary>
    /// Waiting for the library page first makes sure the host has finished starting with the linked
    /// profile before installing. The view model is then reloaded on the main loop, because
    /// installs made through the service are not assumed to refresh the tiles.
    /// </summary>
    private static async Task<(LibraryPage Page, LibraryViewModel Vm)> LibraryAsync(HubRun run, params PackageFile[][] packages)
    {
        var page = await run.PageAsync<LibraryPage>();
        foreach (var package in packages)
            await run.Service<GamePackageInstaller>().InstallAsync(package);
        var vm = run.Hub.Invoke(() => (LibraryViewModel)page.BindingContext);
        await run.Hub.RunAsync(() => vm.LoadCommand.ExecuteAsync(null));
        return (page, vm);
    }

    private static HubMenuOverlay Menu(HubRun run, LibraryPage page) => run.Hub.Invoke(() => page.FindByName<HubMenuOverlay>("Menu"));

    /// <summary>
    /// Returns an empty string while the menu is closed, so polling for a fragment waits until the
    /// menu has opened and filled in.
    /// </summary>
    private static string MenuText(HubRun run, LibraryPage page) => run.Hub.Invoke(() =>
        Menu(run, page) is var menu && menu.IsOpen
            ? menu.FindByName<Label>("TitleLabel").Text + "\n" + menu.FindByName<Label>("SubtitleLabel").Text
            : "");

    /// <summary>
    /// Touches page elements without invoking on the main loop itself, so callers must run it
    /// inside Hub.Invoke.
    /// </summary>
    private static IEnumerable<Button> Items(LibraryPage page) => page.FindByName<HubMenuOverlay>("Menu") is { IsOpen: true } menu
        ? menu.FindByName<VerticalStackLayout>("Items").Children.OfType<Button>() : [];

    // Taps the open menu's item with that label, waiting for it to open.
    private static async Task ChooseAsync(HubRun run, LibraryPage page, string label) =>
        run.Click(await Poll.Until(() => run.Hub.Invoke(() => Items(page).FirstOrDefault(b => b.Text == label))));

    /// <summary>
    /// Returns null until the current page matches, which keeps Poll.Until waiting.
    /// </summary>
    private static Task<Page> PageAsync(HubRun run, Func<Page, bool> shown) =>
        Poll.Until(() => run.Hub.Invoke(() => run.Hub.CurrentPage is { } page && shown(page) ? page : null));

    [Fact]
    public async Task Browse_lists_each_game_once_at_its_newest_version_and_keys_and_a_controller_move_the_selection()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        // Two versions of a.game are installed (1.0.0, then 1.2.0), so a single tile at 1.2.0
        // shows that only the newest version is listed.
        var (page, vm) = await LibraryAsync(run, Package("a.game", "1.0.0"), Package("a.game", "1.2.0"), Package("b.game", "1.0.0"));

        var tiles = run.Hub.Invoke(() => vm.Tiles.Select(t => (t.Game.Id, t.Game.Version)).ToList());
        Assert.Equal([("a.game", "1.2.0"), ("b.game", "1.0.0")], tiles);
        // Follows the tile's layout (Border, then Grid, then the first Image) to check that the
        // cover comes from the newest version's folder.
        var art = run.Hub.Invoke(() => ((Grid)((Border)page.FindByName<HorizontalStackLayout>("TileRow").Children[0]).Content).Children.OfType<Image>().First().Source);
        Assert.Equal(Path.Combine(run.DataDir, "appdata/games/a.game/1.2.0/cover.png"), (art as FileImageSource)?.File);
        Assert.Equal("a.game", run.Hub.Invoke(() => vm.SelectedTile?.Game.Id));
        Assert.True(run.Hub.PressKey(VirtualKey.Right));
        Assert.Equal("b.game", run.Hub.Invoke(() => vm.SelectedTile?.Game.Id));

        // The pad holds DPadLeft until the selection moves back; the reading is cleared and the
        // pad disconnected in finally so it does not outlive the test.
        var pad = Gamepad.Connect();
        try
        {
            pad.SetReading(new GamepadReading { Buttons = GamepadButtons.DPadLeft });
            await run.UntilAsync(() => vm.SelectedTile?.Game.Id == "a.game");
            pad.SetReading(default);
        }
        finally { pad.Disconnect(); }
    }

    [Fact]
    public async Task The_top_bar_opens_store_input_test_settings_and_account()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        await LibraryAsync(run);

        var pages = new[] { typeof(StorePage), typeof(InputTestPage), typeof(SettingsPage), typeof(AccountPage) };
        for (var i = 0; i < pages.Length; i++)
        {
            await run.PageAsync<LibraryPage>();
            // The top bar keeps its focus between visits: Left runs it back to Store first.
            foreach (var key in new[] { VirtualKey.Up, VirtualKey.Left, VirtualKey.Left, VirtualKey.Left }.Concat(Enumerable.Repeat(VirtualKey.Right, i)))
                run.Hub.PressKey(key);
            run.Hub.PressKey(VirtualKey.Enter);
            await PageAsync(run, p => p.GetType() == pages[i]);
            // Returns to the library so the next iteration starts from it.
            await run.GoToAsync("..");
        }
    }

    [Fact]
    public async Task Play_opens_the_game_page_and_a_game_without_entry_file_opens_its_options_instead()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await LibraryAsync(run, Package("a.game", "1.0.0"), Package("b.game", "1.0.0", entry: false));

        run.Hub.PressKey(VirtualKey.Right);
        // With b.game (no entry file) selected, Play cannot run, and Enter opens its options
        // instead, with no Play item.
        Assert.False(run.Hub.Invoke(() => vm.PlaySelectedCommand.CanExecute(null)));
        run.Hub.PressKey(VirtualKey.Enter);
        Assert.DoesNotContain("Play", run.Hub.Invoke(() => Items(page).Select(b => b.Text)));
        await ChooseAsync(run, page, "Details");
        await run.UntilAsync(() => MenuText(run, page).Contains("no entry file"));
        run.Hub.PressKey(VirtualKey.Escape);

        // A tap selects a tile; a second tap on the selected one plays it.
        var tap = run.Hub.Invoke(() => (TapGestureRecognizer)((View)page.FindByName<HorizontalStackLayout>("TileRow").Children[0]).GestureRecognizers[0]);
        run.Hub.Invoke(() => tap.Command.Execute(tap.CommandParameter));
        Assert.Equal("a.game", run.Hub.Invoke(() => vm.SelectedTile?.Game.Id));
        run.Hub.Invoke(() => tap.Command.Execute(tap.CommandParameter));
        // The game page's title is expected to be the game id.
        Assert.Equal("a.game", (await PageAsync(run, p => p is GamePage)).Title);
    }

    [Fact]
    public async Task A_listed_update_installs_through_the_store_and_opens_sign_in_when_signed_out()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        // Installs 0.9.0 of a game the marketplace fixture lists at 1.0.0, so an update is offered
        // once the library has checked.
        var (page, vm) = await LibraryAsync(run, Package("dev.test.pong", "0.9.0"));
        await run.UntilAsync(() => vm.SelectedTile?.HasUpdate == true);
        Assert.Equal("Update to v1.0.0", run.Hub.Invoke(() => vm.SelectedTile!.UpdateLabel));

        // Signed out, the update sends the user to sign in instead of installing.
        await run.Hub.RunAsync(() => vm.UpdateSelectedCommand.ExecuteAsync(null));
        await PageAsync(run, p => p is SignInPage);
        await run.GoToAsync("..");

        await run.SignInAsync();
        await run.PageAsync<LibraryPage>();
        await run.Hub.RunAsync(() => vm.UpdateSelectedCommand.ExecuteAsync(null));
        Assert.Equal(("1.0.0", false), run.Hub.Invoke(() => (vm.Tiles.Single().Game.Version, vm.Tiles.Single().HasUpdate)));
        // Only 1.0.0 remains installed, so the update replaced 0.9.0 instead of adding beside it.
        Assert.Equal(["1.0.0"], run.Service<GamePackageInstaller>().GetInstalledVersions("dev.test.pong"));
    }

    [Fact]
    public async Task Options_show_details_delete_every_profiles_saved_data_and_uninstall()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await LibraryAsync(run, Package("a.game", "1.0.0"));
        // Creates save folders for two profiles, p1 and p2, to show deletion reaches every
        // profile, not only the active one.
        var saves = new[] { "p1", "p2" }.Select(p => Directory.CreateDirectory(Path.Combine(run.Service<ProfileStore>().ProfilesRoot, p, "a.game")).FullName).ToList();

        run.Hub.PressKey(VirtualKey.Y);
        await ChooseAsync(run, page, "Details");
        await run.UntilAsync(() => MenuText(run, page).Contains("Package id: a.game"));
        run.Hub.PressKey(VirtualKey.Escape);

        run.Hub.PressKey(VirtualKey.Y);
        // Each destructive item is chosen twice: once in the options menu and once in its
        // confirmation, which uses the same label.
        await ChooseAsync(run, page, "Delete saved data");
        await ChooseAsync(run, page, "Delete saved data");
        await Poll.Until(() => saves.All(s => !Directory.Exists(s)));
        // Besides removing folders, the deletion leaves a pending storage reset recorded for the
        // game.
        Assert.True(run.Service<GameStorageResets>().IsPending("a.game"));

        run.Hub.PressKey(VirtualKey.Y);
        await ChooseAsync(run, page, "Uninstall");
        await ChooseAsync(run, page, "Uninstall");
        await run.UntilAsync(() => vm.IsEmpty);
        Assert.Empty(run.Service<GamePackageInstaller>().GetInstalledVersions("a.game"));
    }

    [Fact]
    public async Task The_development_row_lists_folder_games_with_their_problems_and_conflicts()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        using var folder = new TempDir();
        DevGame(folder.Path, "dev.me.ok", "dev.me.ok", "1.0.0");
        // The folder name differs from the manifest id, which should block the game with a rename
        // hint.
        DevGame(folder.Path, "wrong.name", "dev.me.named", "1.0.0");
        // Same id as the Store package installed below (1.0.0), giving the conflict.
        DevGame(folder.Path, "a.game", "a.game", "2.0.0");
        // Signs in as the fixture's developer before developer mode is turned on.
        await run.SignInAsync(server.Developer);
        var developer = run.Service<DeveloperMode>();
        developer.IsEnabled = true;
        developer.Folder = folder.Path;
        var (page, vm) = await LibraryAsync(run, Package("a.game", "1.0.0"));

        var dev = run.Hub.Invoke(() => vm.DevTiles.ToDictionary(t => t.Game.Id, t => t.BlockedText));
        Assert.Contains("Rename the folder", dev["dev.me.named"]);
        Assert.Contains("conflict", dev["a.game"]);
        Assert.Null(dev["dev.me.ok"]);

        // Down reaches the development row; its options remove the conflicting Store version.
        run.Hub.PressKey(VirtualKey.Down);
        Assert.Equal("a.game", run.Hub.Invoke(() => vm.SelectedTile is { IsDevelopment: true } t ? t.Game.Id : null));
        run.Hub.PressKey(VirtualKey.Y);
        await ChooseAsync(run, page, "Uninstall Store version");
        await ChooseAsync(run, page, "Uninstall");
        // After the Store version is removed, no regular tiles remain and the development a.game
        // becomes launchable.
        await run.UntilAsync(() => vm.Tiles.Count == 0 && vm.DevTiles.Single(t => t.Game.Id == "a.game").CanLaunch);

        // Written after loading, so it appears only once the folder is reloaded, raising the count
        // from three to four.
        DevGame(folder.Path, "dev.me.new", "dev.me.new", "1.0.0");
        run.Hub.PressKey(VirtualKey.Y);
        await ChooseAsync(run, page, "Reload folder");
        await run.UntilAsync(() => vm.DevTiles.Count == 4);

        // The selected development tile is still a.game, so Enter launches it.
        run.Hub.PressKey(VirtualKey.Enter);
        Assert.Equal("a.game", (await PageAsync(run, p => p is GamePage)).Title);
    }

    [Fact]
    public async Task Publishing_a_development_game_shows_the_outcome_with_its_details_and_opens_the_portal()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        using var folder = new TempDir();
        DevGame(folder.Path, "dev.me.bad", "dev.me.bad", "1.0.0", icon: false);
        DevGame(folder.Path, "dev.me.good", "dev.me.good", "1.0.0");
        await run.SignInAsync(server.Developer);
        var developer = run.Service<DeveloperMode>();
        developer.IsEnabled = true;
        developer.Folder = folder.Path;
        var (page, vm) = await LibraryAsync(run);

        run.Hub.PressKey(VirtualKey.Y);
        await ChooseAsync(run, page, "Publish to marketplace");
        // The first development game lacks an icon, so the upload is refused and the menu lists
        // the reason as a bullet.
        await ChooseAsync(run, page, "Upload as draft");
        await run.UntilAsync(() => MenuText(run, page).Contains("not published"));
        Assert.Contains("• 'icon' is required", MenuText(run, page));
        run.Hub.PressKey(VirtualKey.Escape);

        run.Hub.PressKey(VirtualKey.Right);
        run.Hub.PressKey(VirtualKey.Y);
        await ChooseAsync(run, page, "Publish to marketplace");
        await ChooseAsync(run, page, "Upload as draft");
        await ChooseAsync(run, page, "Open developer portal");
        // Opening the portal is seen only through the host's log, as a launcher line with the
        // game's developer page on the marketplace.
        await Poll.Until(() => run.Log.Contains($"launcher: open {server.Url}/developer/games/dev.me.good"));
    }

    [Fact]
    public async Task The_library_reloads_when_the_device_agent_installs_a_game()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var (_, vm) = await LibraryAsync(run);
        await run.SignInAsync();

        // The device is made known now rather than on the agent's next beat, which then brings the command.
        var device = run.Service<IDeviceDescriptor>();
        // A heartbeat registers the device straight away, so the queued install command is
        // delivered on the agent's next beat.
        await run.Hub.RunAsync(() => run.Service<MarketplaceClient>().HeartbeatAsync(
            new(device.Id, device.Name, device.Platform, null, null, null, device.AppVersion, 0, [], null)));
        server.State.QueueCommand(device.Id, DeviceCommandKinds.Install, "dev.test.pong");
        // The timeout is 30 s because the agent beats every 15 s.
        await run.UntilAsync(() => vm.Tiles.Any(t => t.Game.Id == "dev.test.pong"), TimeSpan.FromSeconds(30));   // the agent beats every 15 s
    }
}
