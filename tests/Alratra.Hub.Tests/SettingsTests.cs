/*
 * Drives the settings page and the input test page in a running hub against the shared marketplace
 * fixture, opening them by route as the app does and acting through key presses, button clicks and
 * a virtual gamepad. Each test starts its own run with a profile, waits for the page's view model
 * to finish its refresh, then acts. It then checks the view model together with stored
 * preferences, the game library and other services taken from the run. Erase and delete actions go
 * through a confirmation dialog that starts on Cancel, so confirming takes Up before Enter.
 */
using Alratra.Hub.Core.Play;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Services;
using Alratra.Hub.ViewModels;
using Alratra.Hub.Views;
using Windows.Gaming.Input;
using Windows.Media.Playback;
using Windows.System;

namespace Alratra.Hub.Tests;

/// <summary>The settings page and the input test page, opened from the library as the app opens them.</summary>
[Collection(HubCollection.Name)]
public class SettingsTests(MarketplaceFixture server)
{
    /// <summary>
    /// Callers read labels right after this returns, so it has to wait for the refresh before
    /// handing back the page and view model.
    /// </summary>
    private static async Task<(SettingsPage Page, SettingsViewModel Vm)> SettingsAsync(HubRun run)
    {
        var page = await run.OpenAsync<SettingsPage>("settings");
        var vm = (SettingsViewModel)page.BindingContext;
        await run.UntilAsync(() => vm.UpdateStatus is not null);   // the page's refresh has run
        return (page, vm);
    }

    /// <summary>
    /// Looks the button up by its x:Name on the page and clicks it through the run.
    /// </summary>
    private static void Click(HubRun run, Page page, string button) => run.Click(page.FindByName<Button>(button));

    private static Task<IReadOnlyList<Core.Models.InstalledGame>> GamesAsync(HubRun run) =>
        run.Service<IGameLibrary>().GetInstalledGamesAsync();

    [Fact]
    public async Task Navigation_sounds_toggle_is_saved_and_silences_then_restores_the_sounds()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var (_, vm) = await SettingsAsync(run);
        // The sounds are loaded before any key press so that MediaPlayer.LastPlayed reflects the
        // presses.
        await UiSounds.PreloadAsync();

        run.Hub.PressKey(VirtualKey.Down);
        run.Hub.PressKey(VirtualKey.Down);   // onto the sounds toggle, with the move sound
        Assert.EndsWith("move.wav", MediaPlayer.LastPlayed!.Uri.AbsolutePath);
        run.Hub.PressKey(VirtualKey.Enter);  // off: its own select sound is silent

        // The preference is read with a default of true, so only a stored false passes. The later
        // read uses false as its default to prove that true was stored.
        Assert.False(Preferences.Default.Get("ui-sounds-enabled", true));
        Assert.Equal("Navigation sounds: Off", vm.SoundsLabel);
        // LastPlayed still names the earlier move sound because switching sounds off played
        // nothing new.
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
        // High is the value on a fresh profile.
        Assert.Equal("Graphics quality: High", vm.GraphicsLabel);

        // Each click moves High → Low → Medium → High and stores the level's name under
        // graphics.quality.
        Click(run, page, "GraphicsButton");
        Assert.Equal("Graphics quality: Low", vm.GraphicsLabel);
        Assert.Equal("Low", Preferences.Default.Get("graphics.quality", ""));
        // The script text carries the level in lower case. At Low it also contains a Math.min(…,
        // 1) cap around a call on window.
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
        // Signing in as the fixture's developer account is what makes IsDeveloperAvailable true in
        // this test.
        await run.SignInAsync(server.Developer);
        using var folder = new TempDir();
        // A game laid out as id/version inside the folder that will be picked; the library should
        // then show it as a development tile.
        HubRun.WriteGame(folder["dev.test.racer/1.0.0"], "dev.test.racer");
        var (page, vm) = await SettingsAsync(run);
        Assert.True(vm.IsDeveloperAvailable);

        Click(run, page, "DeveloperModeButton");
        Assert.True(Preferences.Default.Get("alratra.developer.enabled", false));
        Click(run, page, "DeveloperFolderButton");   // the picker cancels while no folder is named
        Assert.Equal("No folder chosen yet", vm.DeveloperFolderLabel);
        // The picker here returns the folder named by this variable. It is cleared in finally so
        // later tests get a cancelled picker again.
        Environment.SetEnvironmentVariable("ALRATRA_PICK_FOLDER", folder.Path);
        try
        {
            Click(run, page, "DeveloperFolderButton");
            // The pick completes asynchronously, so the test waits for the label to change instead
            // of checking it at once.
            await run.UntilAsync(() => vm.DeveloperFolderLabel == folder.Path);
        }
        finally { Environment.SetEnvironmentVariable("ALRATRA_PICK_FOLDER", null); }

        // Escape leaves settings for the library, which must then list exactly one development
        // tile.
        run.Hub.PressKey(VirtualKey.Escape);
        var library = (LibraryViewModel)(await run.PageAsync<LibraryPage>()).BindingContext;
        await run.UntilAsync(() => library.DevTiles.Count == 1);
    }

    [Fact]
    public async Task Update_check_says_this_build_is_not_installed_and_install_stays_unavailable()
    {
        // Runs the update library's startup hook before the run starts, so the update check can
        // see that this build was not installed.
        Velopack.VelopackApp.Build().Run();   // as the Windows head's Main does first
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, vm) = await SettingsAsync(run);

        Click(run, page, "CheckUpdatesButton");
        // Waits for the check to finish before reading its status.
        await run.UntilAsync(() => !vm.IsBusy);

        Assert.Equal("This is a development build. Only an installed Hub can update itself.", vm.UpdateStatus);

        // With nothing to install, the availability flag and the install command both stay off.
        Assert.False(vm.IsUpdateAvailable);
        Assert.False(vm.InstallUpdateCommand.CanExecute(null));
    }

    [Fact]
    public async Task Delete_all_games_after_confirmation_removes_them_and_lists_failures_and_cancel_keeps_them()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        run.InstallGame("dev.test.one");
        run.InstallGame("dev.test.two");
        run.InstallGame("dev.test.stray", folder: "elsewhere");   // the id names no folder: cannot be uninstalled
        var (page, vm) = await SettingsAsync(run);
        // The count includes the stray game.
        Assert.Equal("3 games installed", vm.GamesLabel);

        Click(run, page, "DeleteGamesButton");
        // So Enter here cancels, and all three games stay installed.
        run.Hub.PressKey(VirtualKey.Enter);   // the dialog opens on Cancel
        Assert.Equal(3, (await GamesAsync(run)).Count);

        Click(run, page, "DeleteGamesButton");
        // Up moves from Cancel to the confirm button, then Enter confirms.
        run.Hub.PressKey(VirtualKey.Up);
        run.Hub.PressKey(VirtualKey.Enter);
        // The wait needs both the end of the work and an error message, because one of the three
        // games fails to uninstall.
        await run.UntilAsync(() => !vm.IsBusy && vm.ErrorMessage is not null);

        // Only the game that could not be uninstalled is left.
        Assert.Equal(["dev.test.stray"], (await GamesAsync(run)).Select(g => g.Id));
        Assert.Equal("1 game installed", vm.GamesLabel);
        // The label is recounted and uses the singular, and the error lists the failed game by its
        // id.
        Assert.Contains("Game dev.test.stray", vm.ErrorMessage);
    }

    [Fact]
    public async Task Delete_everything_after_confirmation_clears_the_device_and_returns_to_profile_setup()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        run.InstallGame("dev.test.one");
        // Sets up each kind of data that erasing must clear: an installed game, saved data in the
        // profile folder, a store sign-in, a play session and developer mode.
        var profiles = run.Service<ProfileStore>();
        Directory.CreateDirectory(Path.Combine(profiles.CurrentFolder!, "dev.test.one"));   // its saved data
        await run.SignInAsync();
        var sessions = run.Service<PlaySessionStore>();
        await sessions.InsertAsync(new PlaySessionRow { Id = "s1", DeviceId = "d", PackageId = "dev.test.one", Name = "One", Version = "1.0.0" });
        run.Service<DeveloperMode>().IsEnabled = true;
        var (page, vm) = await SettingsAsync(run);

        Click(run, page, "EraseButton");
        run.Hub.PressKey(VirtualKey.Escape);   // cancelled: nothing is erased
        Assert.NotNull(profiles.Current);
        Assert.Single(await GamesAsync(run));

        Click(run, page, "EraseButton");
        // Up moves from Cancel to the confirm button, then Enter confirms.
        run.Hub.PressKey(VirtualKey.Up);
        run.Hub.PressKey(VirtualKey.Enter);
        // The app lands on profile setup once the erase is done, so waiting for that page also
        // waits for the erase.
        await run.PageAsync<ProfileSetupPage>();

        Assert.Empty(await GamesAsync(run));
        Assert.Null(profiles.Current);
        // The profiles root itself stays, but with no profile folder in it.
        Assert.Empty(Directory.EnumerateDirectories(profiles.ProfilesRoot));
        Assert.False(run.Service<StoreSession>().IsSignedIn);
        // Adds the closed and open rows for the device; the sum must be zero.
        Assert.Equal(0, await sessions.CountClosedAsync("d") + (await sessions.GetOpenAsync("d")).Count);
        Assert.False(run.Service<DeveloperMode>().IsEnabled);
    }

    [Fact]
    public async Task Settings_shows_the_device_and_app_facts()
    {
        // The profile is named "facts" so the profile name shown can be told apart from the
        // default one.
        using var run = HubRun.Start(server, HubRun.Profile("facts"));
        var (_, vm) = await SettingsAsync(run);

        Assert.Equal("facts", vm.ProfileName);
        Assert.Equal(run.Service<ProfileStore>().CurrentFolder, vm.ProfileFolder);
        // The app version has to start the label, and the OS version only has to appear somewhere
        // in the platform label.
        Assert.StartsWith(Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString, vm.AppVersion);
        Assert.Contains(Microsoft.Maui.Devices.DeviceInfo.Current.VersionString, vm.PlatformLabel);
    }

    [Fact]
    public async Task Input_test_lists_devices_logs_and_draws_input_and_closes_by_button_and_gesture()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var page = await run.OpenAsync<InputTestPage>("inputtest");
        var vm = (InputTestViewModel)page.BindingContext;
        // The pad is connected after the page opened, so the device list must pick it up on its
        // own. It is disconnected in finally so later tests do not see it.
        var pad = Gamepad.Connect("Test Pad");
        try
        {
            await run.UntilAsync(() => vm.Devices.Any(d => d.Name == "Test Pad"));
            // The gamepad comes first with a P1 badge and the keyboard follows with KB.
            Assert.Equal(["P1 Test Pad", "KB Keyboard"], vm.Devices.Select(d => d.Badge + " " + d.Name));
            // The drawing view renders the view model's gamepad object itself.
            Assert.Same(vm.Gamepad, page.FindByName<GraphicsView>("GamepadView").Drawable);
            // A held and the left stick pushed fully right: the log records the press and the
            // stick readout starts with 1.00.
            pad.SetReading(new GamepadReading { Buttons = GamepadButtons.A, LeftThumbstickX = 1 });
            await run.UntilAsync(() => vm.Log.Any(e => e.Text == "A pressed"));
            Assert.True(vm.Gamepad.State!.IsPressed(Core.Input.GamepadButton.A));
            Assert.StartsWith("L   1.00", vm.StickReadout);

            // Key events are raised on the UI thread through Invoke. Held keys go back to "None"
            // once the key is released.
            run.Hub.Invoke(() => run.Hub.NativeWindow.RaiseKeyDown(VirtualKey.X));
            Assert.Equal("KeyX", vm.LastKeyCode);
            Assert.Equal("KeyX", vm.HeldKeys);
            run.Hub.Invoke(() => run.Hub.NativeWindow.RaiseKeyUp(VirtualKey.X));
            Assert.Equal("None", vm.HeldKeys);
            // The log is newest first, so the key-up comes before the key-down, followed by the
            // pad's A press.
            Assert.Equal(["KB KeyX up", "KB KeyX down", "P1 A pressed"], vm.Log.Take(3).Select(e => e.Source + " " + e.Text));

            // Finds the Close button by its text among the page's descendants, on the UI thread,
            // and clicks it.
            run.Click(run.Hub.Invoke(() => page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Close")));
            await run.PageAsync<LibraryPage>();

            await run.OpenAsync<InputTestPage>("inputtest");
            // After the page is reopened, Menu and View pressed together close it with no button
            // involved.
            pad.SetReading(new GamepadReading { Buttons = GamepadButtons.Menu | GamepadButtons.View });
            await run.PageAsync<LibraryPage>();   // the exit gesture, held a second
        }
        finally { pad.Disconnect(); }
    }
}
