using System.Text.Json;
using Alratra.Hub.Core.Play;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Services;
using Alratra.Hub.ViewModels;
using Alratra.Hub.Views;
using Microsoft.Maui.Storage;
using Windows.Gaming.Input;
using Windows.Media.Playback;
using Windows.System;

namespace Alratra.Hub.Tests;

/// <summary>The settings page and the input test page, opened from the library as the app opens them.</summary>
[Collection(HubCollection.Name)]
public class SettingsTests(MarketplaceFixture server)
{
    private static async Task Until(HubRun run, Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + HubRun.Timeout;
        while (!run.Hub.Invoke(condition))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>Opens a route from the library and waits for its page.</summary>
    private static async Task<TPage> OpenAsync<TPage>(HubRun run, string route) where TPage : Page
    {
        await run.PageAsync<LibraryPage>();
        await run.Hub.RunAsync(() => Shell.Current.GoToAsync(route));
        return await run.PageAsync<TPage>();
    }

    private static async Task<(SettingsPage Page, SettingsViewModel Vm)> SettingsAsync(HubRun run)
    {
        var page = await OpenAsync<SettingsPage>(run, "settings");
        var vm = (SettingsViewModel)page.BindingContext;
        await Until(run, () => vm.UpdateStatus is not null);   // the page's refresh has run
        return (page, vm);
    }

    private static void Click(HubRun run, Page page, string button) =>
        run.Hub.Invoke(() => ((IButtonController)page.FindByName<Button>(button)).SendClicked());

    /// <summary>An installed game folder as the installer leaves it; folder names the id unless told.</summary>
    private static void Install(HubRun run, string id, string? folder = null) =>
        WriteManifest(Path.Combine(run.DataDir, "appdata", "games", folder ?? id, "1.0.0"), id);

    private static void WriteManifest(string dir, string id)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "manifest.json"),
            JsonSerializer.Serialize(new { id, name = "Game " + id, version = "1.0.0", entry = "index.html", icon = "icon.png" }));
    }

    private static Task<IReadOnlyList<Core.Models.InstalledGame>> GamesAsync(HubRun run) =>
        run.Service<IGameLibrary>().GetInstalledGamesAsync();

    [Fact]
    public async Task Navigation_sounds_toggle_is_saved_and_silences_then_restores_the_sounds()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var (_, vm) = await SettingsAsync(run);
        await UiSounds.PreloadAsync();

        run.Hub.PressKey(VirtualKey.Down);
        run.Hub.PressKey(VirtualKey.Down);   // onto the sounds toggle, with the move sound
        Assert.EndsWith("move.wav", MediaPlayer.LastPlayed!.Uri.AbsolutePath);
        run.Hub.PressKey(VirtualKey.Enter);  // off: its own select sound is silent

        Assert.False(Preferences.Default.Get("ui-sounds-enabled", true));
        Assert.Equal("Navigation sounds: Off", vm.SoundsLabel);
        Assert.EndsWith("move.wav", MediaPlayer.LastPlayed!.Uri.AbsolutePath);

        run.Hub.PressKey(VirtualKey.Enter);  // on again: the select sound plays
        Assert.True(Preferences.Default.Get("ui-sounds-enabled", false));
        Assert.EndsWith("select.wav", MediaPlayer.LastPlayed!.Uri.AbsolutePath);
    }

    [Fact]
    public async Task Graphics_quality_cycles_is_saved_and_reaches_the_game_script()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await SettingsAsync(run);
        Assert.Equal("Graphics quality: High", vm.GraphicsLabel);

        Click(run, page, "GraphicsButton");
        Assert.Equal("Graphics quality: Low", vm.GraphicsLabel);
        Assert.Equal("Low", Preferences.Default.Get("graphics.quality", ""));
        Assert.Contains("quality:'low'", GraphicsQuality.HostScript());
        Assert.Contains("Math.min(g.call(window),1)", GraphicsQuality.HostScript());

        Click(run, page, "GraphicsButton");
        Assert.Equal("Graphics quality: Medium", vm.GraphicsLabel);
        Assert.Contains("quality:'medium'", GraphicsQuality.HostScript());
        Click(run, page, "GraphicsButton");
        Assert.Equal("Graphics quality: High", vm.GraphicsLabel);
    }

    [Fact]
    public async Task Developer_mode_shows_for_a_developer_and_its_folder_brings_the_development_row()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var client = run.Service<MarketplaceClient>();
        try { await run.Hub.RunAsync(() => client.SignUpAsync(server.Developer, server.Developer + "@test.local", "secret1", "box")); }
        catch (MarketplaceException) { await run.Hub.RunAsync(() => client.SignInAsync(server.Developer, "secret1", "box")); }
        using var folder = new TempDir();
        WriteManifest(folder["dev.test.racer/1.0.0"], "dev.test.racer");
        var (page, vm) = await SettingsAsync(run);
        Assert.True(vm.IsDeveloperAvailable);

        Click(run, page, "DeveloperModeButton");
        Assert.True(Preferences.Default.Get("alratra.developer.enabled", false));
        Click(run, page, "DeveloperFolderButton");   // the picker cancels while no folder is named
        Assert.Equal("No folder chosen yet", vm.DeveloperFolderLabel);
        Environment.SetEnvironmentVariable("ALRATRA_PICK_FOLDER", folder.Path);
        try
        {
            Click(run, page, "DeveloperFolderButton");
            await Until(run, () => vm.DeveloperFolderLabel == folder.Path);
        }
        finally { Environment.SetEnvironmentVariable("ALRATRA_PICK_FOLDER", null); }

        run.Hub.PressKey(VirtualKey.Escape);
        var library = (LibraryViewModel)(await run.PageAsync<LibraryPage>()).BindingContext;
        await Until(run, () => library.DevTiles.Count == 1);
    }

    [Fact]
    public async Task Update_check_says_this_build_is_not_installed_and_install_stays_unavailable()
    {
        Velopack.VelopackApp.Build().Run();   // as the Windows head's Main does first
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await SettingsAsync(run);

        Click(run, page, "CheckUpdatesButton");
        await Until(run, () => !vm.IsBusy);

        Assert.Equal("This is a development build. Only an installed Hub can update itself.", vm.UpdateStatus);

        Assert.False(vm.IsUpdateAvailable);
        Assert.False(vm.InstallUpdateCommand.CanExecute(null));
    }

    [Fact]
    public async Task Delete_all_games_after_confirmation_removes_them_and_lists_failures_and_cancel_keeps_them()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        Install(run, "dev.test.one");
        Install(run, "dev.test.two");
        Install(run, "dev.test.stray", folder: "elsewhere");   // the id names no folder: cannot be uninstalled
        var (page, vm) = await SettingsAsync(run);
        Assert.Equal("3 games installed", vm.GamesLabel);

        Click(run, page, "DeleteGamesButton");
        run.Hub.PressKey(VirtualKey.Enter);   // the dialog opens on Cancel
        Assert.Equal(3, (await GamesAsync(run)).Count);

        Click(run, page, "DeleteGamesButton");
        run.Hub.PressKey(VirtualKey.Up);
        run.Hub.PressKey(VirtualKey.Enter);
        await Until(run, () => !vm.IsBusy && vm.ErrorMessage is not null);

        Assert.Equal(["dev.test.stray"], (await GamesAsync(run)).Select(g => g.Id));
        Assert.Equal("1 game installed", vm.GamesLabel);
        Assert.Contains("Game dev.test.stray", vm.ErrorMessage);
    }

    [Fact]
    public async Task Delete_everything_after_confirmation_clears_the_device_and_returns_to_profile_setup()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        Install(run, "dev.test.one");
        var profiles = run.Service<ProfileStore>();
        Directory.CreateDirectory(Path.Combine(profiles.CurrentFolder!, "dev.test.one"));   // its saved data
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        await run.Hub.RunAsync(() => run.Service<MarketplaceClient>().SignUpAsync(name, name + "@test.local", "secret1", "box"));
        var sessions = run.Service<PlaySessionStore>();
        await sessions.InsertAsync(new PlaySessionRow { Id = "s1", DeviceId = "d", PackageId = "dev.test.one", Name = "One", Version = "1.0.0" });
        run.Service<DeveloperMode>().IsEnabled = true;
        var (page, vm) = await SettingsAsync(run);

        Click(run, page, "EraseButton");
        run.Hub.PressKey(VirtualKey.Escape);   // cancelled: nothing is erased
        Assert.NotNull(profiles.Current);
        Assert.Single(await GamesAsync(run));

        Click(run, page, "EraseButton");
        run.Hub.PressKey(VirtualKey.Up);
        run.Hub.PressKey(VirtualKey.Enter);
        await run.PageAsync<ProfileSetupPage>();

        Assert.Empty(await GamesAsync(run));
        Assert.Null(profiles.Current);
        Assert.Empty(Directory.EnumerateDirectories(profiles.ProfilesRoot));
        Assert.False(run.Service<StoreSession>().IsSignedIn);
        Assert.Equal(0, await sessions.CountClosedAsync("d") + (await sessions.GetOpenAsync("d")).Count);
        Assert.False(run.Service<DeveloperMode>().IsEnabled);
    }

    [Fact]
    public async Task Settings_shows_the_device_and_app_facts()
    {
        using var run = HubRun.Start(server, HubRun.Profile("facts"));
        var (_, vm) = await SettingsAsync(run);

        Assert.Equal("facts", vm.ProfileName);
        Assert.Equal(run.Service<ProfileStore>().CurrentFolder, vm.ProfileFolder);
        Assert.StartsWith(Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString, vm.AppVersion);
        Assert.Contains(Microsoft.Maui.Devices.DeviceInfo.Current.VersionString, vm.PlatformLabel);
    }

    [Fact]
    public async Task Input_test_lists_devices_logs_and_draws_input_and_closes_by_button_and_gesture()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var page = await OpenAsync<InputTestPage>(run, "inputtest");
        var vm = (InputTestViewModel)page.BindingContext;
        var pad = Gamepad.Connect("Test Pad");
        try
        {
            await Until(run, () => vm.Devices.Any(d => d.Name == "Test Pad"));
            Assert.Equal(["P1 Test Pad", "KB Keyboard"], vm.Devices.Select(d => d.Badge + " " + d.Name));
            Assert.Same(vm.Gamepad, page.FindByName<GraphicsView>("GamepadView").Drawable);
            pad.SetReading(new GamepadReading { Buttons = GamepadButtons.A, LeftThumbstickX = 1 });
            await Until(run, () => vm.Log.Any(e => e.Text == "A pressed"));
            Assert.True(vm.Gamepad.State!.IsPressed(Core.Input.GamepadButton.A));
            Assert.StartsWith("L   1.00", vm.StickReadout);

            run.Hub.Invoke(() => run.Hub.NativeWindow.RaiseKeyDown(VirtualKey.X));
            Assert.Equal("KeyX", vm.LastKeyCode);
            Assert.Equal("KeyX", vm.HeldKeys);
            run.Hub.Invoke(() => run.Hub.NativeWindow.RaiseKeyUp(VirtualKey.X));
            Assert.Equal("None", vm.HeldKeys);
            Assert.Equal(["KB KeyX up", "KB KeyX down", "P1 A pressed"], vm.Log.Take(3).Select(e => e.Source + " " + e.Text));

            run.Hub.Invoke(() => ((IButtonController)page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Close")).SendClicked());
            await run.PageAsync<LibraryPage>();

            await OpenAsync<InputTestPage>(run, "inputtest");
            pad.SetReading(new GamepadReading { Buttons = GamepadButtons.Menu | GamepadButtons.View });
            await run.PageAsync<LibraryPage>();   // the exit gesture, held a second
        }
        finally { pad.Disconnect(); }
    }
}
