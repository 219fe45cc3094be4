/*
 * Tests the game page as the app opens it. The CoreWebView2 used here records its navigations,
 * host mappings, scripts, DevTools calls and posted messages, and lets a test deliver messages as
 * the game. OpenAsync navigates to the game route and picks out the web view that is new and has
 * navigated. Send delivers a JSON message on the Hub's thread, while Posted and PostedAsync read
 * the messages the Hub sent back, selected by their "t" property. Controllers are connected
 * through the Gamepad and RawGameController run hooks and disconnected in finally blocks, because
 * RawGameController keeps connected controllers in a static list shared by every test.
 */
using System.Text.Json;
using Alratra.Hub.Core.Models;
using Alratra.Hub.Core.Play;
using Alratra.Hub.Core.Services;
using Alratra.Hub.Core.Store;
using Alratra.Hub.Views;
using Alratra.Marketplace;
using Microsoft.Web.WebView2.Core;
using Windows.Gaming.Input;
using Windows.System;

namespace Alratra.Hub.Tests;

/// <summary>The game page as the app opens it, the stand-in web view playing the game's side.</summary>
[Collection(HubCollection.Name)]
public class GamePageTests(MarketplaceFixture server)
{
    /// <summary>Opens the game's route from the library and waits for the game's browser to navigate.</summary>
    private static async Task<(GamePage Page, CoreWebView2 Core)> OpenAsync(HubRun run, InstalledGame game)
    {
        // Snapshot of the web views active before opening, so the new one can be told apart from
        // those of earlier pages.
        var before = CoreWebView2.Active;
        var page = await run.OpenAsync<GamePage>(GamePage.Route, new ShellNavigationQueryParameters { [GamePage.GameParameter] = game });
        var core = await Poll.Until(() => CoreWebView2.Active.FirstOrDefault(c => !before.Contains(c) && c.Navigations.Count > 0));
        return (page, core);
    }

    private static void Send(HubRun run, CoreWebView2 core, object message, string? source = null) =>
        run.Hub.Invoke(() => core.DeliverWebMessage(JsonSerializer.Serialize(message), source));

    private static List<JsonElement> Posted(CoreWebView2 core, string type) =>
        core.PostedMessages.Select(m => JsonDocument.Parse(m).RootElement).Where(m => m.GetProperty("t").GetString() == type).ToList();

    /// <summary>Waits for the count-th message of a type the Hub posted to the game.</summary>
    private static async Task<JsonElement> PostedAsync(CoreWebView2 core, string type, int count = 1) =>
        (await Poll.Until(() => Posted(core, type) is { Count: var n } found && n >= count ? found : null))[count - 1];

    /// <summary>
    /// A reading replaces the whole pad state, so Press with None releases every button before the
    /// next press.
    /// </summary>
    private static void Press(Gamepad pad, GamepadButtons buttons) => pad.SetReading(new GamepadReading { Buttons = buttons });

    [Fact]
    public async Task Opening_a_game_maps_its_folder_seals_its_origin_and_navigates_to_its_entry()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var game = run.InstallGame("dev.test.open");
        // A storage reset is requested before opening; on open the page must clear the origin's
        // storage through DevTools and clear the pending request.
        run.Service<GameStorageResets>().Request(game.Id);

        var (_, core) = await OpenAsync(run, game);

        var host = GameOrigin.HostFor(game.Id);
        // There is exactly one mapping, from the game's own host to its install folder, with CORS
        // denied.
        Assert.Equal(new CoreWebView2HostMapping(host, game.InstallPath, CoreWebView2HostResourceAccessKind.DenyCors), Assert.Single(core.HostMappings));
        Assert.Contains(core.Scripts, s => s.Contains("__alratraGraphics") && s.Contains("window.Alratra"));
        Assert.Contains(core.DevToolsCalls, c => c.MethodName == "Storage.clearDataForOrigin" && c.ParametersAsJson.Contains(host));
        Assert.False(run.Service<GameStorageResets>().IsPending(game.Id));
        Assert.Equal(GameOrigin.EntryUrl(game), core.Navigations[^1].Uri);
        Assert.False(core.Settings.AreDevToolsEnabled);
        // Navigation to another site is refused, and requests to other hosts get 403, while a
        // request to the game's own host gets no substituted response.
        Assert.False(core.SimulateNavigation("https://example.com/"));
        Assert.Equal(403, core.SimulateResourceRequest("https://example.com/track.js")?.StatusCode);
        Assert.Null(core.SimulateResourceRequest($"https://{host}/game.js"));

        // A development build: DevTools on and the cache off.
        Send(run, core, new { t = "exit" });
        var dev = await OpenAsync(run, run.InstallGame("dev.test.devbuild", development: true));
        Assert.True(dev.Core.Settings.AreDevToolsEnabled);
        Assert.Contains(dev.Core.DevToolsCalls, c => c.MethodName == "Network.setCacheDisabled");
    }

    [Fact]
    public async Task The_bridge_greets_the_game_and_carries_controller_input_both_ways()
    {
        using var run = HubRun.Start(server, HubRun.Profile("bridgeuser"));
        var (_, core) = await OpenAsync(run, run.InstallGame("dev.test.bridge"));
        var pad = Gamepad.Connect("Pad One");
        try
        {
            // The bridge answers init with hello, carrying the platform, the profile's user name
            // and the connected devices.
            Send(run, core, new { t = "init" });
            var hello = await PostedAsync(core, "hello");
            Assert.Equal("windows", hello.GetProperty("platform").GetString());
            Assert.Equal("bridgeuser", hello.GetProperty("profile").GetProperty("userName").GetString());
            Assert.Contains(hello.GetProperty("devices").EnumerateArray(), d => d.GetProperty("name").GetString() == "Pad One");

            Press(pad, GamepadButtons.A);
            var button = await PostedAsync(core, "button");
            Assert.Equal(("A", true), (button.GetProperty("button").GetString(), button.GetProperty("pressed").GetBoolean()));
            pad.SetReading(new GamepadReading { LeftThumbstickX = 1 });
            // Full right on the left stick reads as 1 in the first axis the Hub posts.
            Assert.Equal(1, (await PostedAsync(core, "axes")).GetProperty("axes")[0].GetDouble());

            // A vibrate message for player 1 at strength 0.5 sets this pad's left motor to 0.5.
            Send(run, core, new { t = "vibrate", player = 1, duration = 500, strength = 0.5 });
            Assert.Equal(0.5, pad.Vibration.LeftMotor);

            var second = Gamepad.Connect("Pad Two");
            Assert.Equal("Pad Two", (await PostedAsync(core, "connected")).GetProperty("device").GetProperty("name").GetString());
            second.Disconnect();
            Assert.Equal("Pad Two", (await PostedAsync(core, "disconnected")).GetProperty("device").GetProperty("name").GetString());
        }
        finally
        {
            pad.Disconnect();
        }
    }

    /// <summary>
    /// Overlays are children of the page's root Grid, and exactly one of each type is expected;
    /// they are read on the Hub's thread.
    /// </summary>
    private static T Overlay<T>(HubRun run, GamePage page) where T : View =>
        run.Hub.Invoke(() => ((Grid)page.Content!).Children.OfType<T>().Single());

    [Fact]
    public async Task The_pause_menu_opens_from_escape_select_or_the_game_and_resumes_reassigns_and_reloads()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, core) = await OpenAsync(run, run.InstallGame("dev.test.pause", development: true));
        var menu = Overlay<PauseMenuOverlay>(run, page);
        var pad = Gamepad.Connect();
        try
        {
            Send(run, core, new { t = "init" });
            await PostedAsync(core, "hello");

            run.Hub.PressKey(VirtualKey.Escape);
            await PostedAsync(core, "pause");
            Assert.True(run.Hub.Invoke(() => menu.IsVisible));
            // Enter on the first pause item resumes the game and hides the menu.
            run.Hub.PressKey(VirtualKey.Enter);
            await PostedAsync(core, "resume");
            Assert.False(run.Hub.Invoke(() => menu.IsVisible));

            await Task.Delay(250);
            // The game's own "menu" message also opens the pause menu, giving the second "pause".
            Send(run, core, new { t = "menu" });
            await PostedAsync(core, "pause", 2);
            await Task.Delay(250);
            // The View button toggles the menu closed, giving the second "resume".
            Press(pad, GamepadButtons.View);
            await PostedAsync(core, "resume", 2);
            Press(pad, GamepadButtons.None);

            // Reassign: the join screen seats the pad that presses A, then the game resumes.
            await Task.Delay(250);
            Press(pad, GamepadButtons.View);
            await PostedAsync(core, "pause", 3);
            Press(pad, GamepadButtons.None);
            // Down then Enter picks the second item, which opens the join overlay; once the pad
            // presses A it is seated and the game resumes.
            run.Hub.PressKey(VirtualKey.Down);
            run.Hub.PressKey(VirtualKey.Enter);
            var join = Overlay<PlayerJoinOverlay>(run, page);
            await run.UntilAsync(() => join.IsVisible);
            Press(pad, GamepadButtons.A);
            await PostedAsync(core, "resume", 3);
            Press(pad, GamepadButtons.None);

            // Reload, shown for a development build.
            run.Hub.PressKey(VirtualKey.Escape);
            await PostedAsync(core, "pause", 4);
            var navigations = core.Navigations.Count;
            // In a development build two Downs reach Reload, which navigates exactly once more and
            // closes the menu.
            run.Hub.PressKey(VirtualKey.Down);
            run.Hub.PressKey(VirtualKey.Down);
            run.Hub.PressKey(VirtualKey.Enter);
            Assert.Equal(navigations + 1, core.Navigations.Count);
            Assert.False(run.Hub.Invoke(() => menu.IsVisible));
        }
        finally
        {
            pad.Disconnect();
        }
    }

    [Fact]
    public async Task The_exit_item_the_exit_gestures_and_the_games_exit_return_to_the_library_and_close_the_game()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var game = run.InstallGame("dev.test.leave");
        var pad = Gamepad.Connect();
        // A generic controller with 13 buttons, 1 switch and 4 axes and no labels, so every button
        // label reads as None.
        var generic = RawGameController.Connect("Generic Pad", 0x1234, 0x0001, 13, 1, 4);
        try
        {
            // Opens the game, runs one way of leaving, then waits for the library page and for the
            // game's web view to close.
            async Task LeavesBy(Action<CoreWebView2> leave)
            {
                var (_, core) = await OpenAsync(run, game);
                leave(core);
                await run.PageAsync<LibraryPage>();
                await Poll.Until(() => core.IsClosed);
            }

            await LeavesBy(_ =>
            {
                run.Hub.PressKey(VirtualKey.Escape);
                // Escape opens the pause menu, and three Downs then Enter choose the exit item.
                for (var i = 0; i < 3; i++) run.Hub.PressKey(VirtualKey.Down);
                run.Hub.PressKey(VirtualKey.Enter);
            });
            // Only the button at index 12 of the generic controller is pressed, and that alone
            // leaves the game.
            await LeavesBy(_ => generic.SetReading([.. Enumerable.Range(0, 13).Select(i => i == 12)], [], []));
            // All 13 buttons are released so the next opening does not start with the exit button
            // held.
            generic.SetReading(new bool[13], [], []);
            // Menu and View held together are the gamepad's exit gesture.
            await LeavesBy(_ => Press(pad, GamepadButtons.Menu | GamepadButtons.View));
            Press(pad, GamepadButtons.None);
            await LeavesBy(core => Send(run, core, new { t = "exit" }));
        }
        finally
        {
            pad.Disconnect();
            generic.Disconnect();
        }
    }

    [Fact]
    public async Task A_players_request_seats_controllers_that_press_a_and_answers_cancel_and_too_few()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, core) = await OpenAsync(run, run.InstallGame("dev.test.join"));
        var join = Overlay<PlayerJoinOverlay>(run, page);
        var pad = Gamepad.Connect();
        try
        {
            Send(run, core, new { t = "init" });
            await PostedAsync(core, "hello");

            // A players request for one controller shows the join overlay. A press of A seats the
            // pad, answers assign with id 1 and ok, posts a players list with the pad as player 1
            // and hides the overlay.
            Send(run, core, new { t = "players", id = 1, count = 1 });
            Assert.True(run.Hub.Invoke(() => join.IsVisible));
            Press(pad, GamepadButtons.A);
            var assign = await PostedAsync(core, "assign");
            Assert.Equal((1, true), (assign.GetProperty("id").GetInt32(), assign.GetProperty("ok").GetBoolean()));
            Assert.Equal(1, (await PostedAsync(core, "players")).GetProperty("devices")[0].GetProperty("player").GetInt32());
            Assert.False(run.Hub.Invoke(() => join.IsVisible));
            Press(pad, GamepadButtons.None);

            Send(run, core, new { t = "players", id = 2, count = 1 });
            // Escape on the join screen answers the pending request with "cancelled".
            run.Hub.PressKey(VirtualKey.Escape);
            Assert.Equal("cancelled", (await PostedAsync(core, "assign", 2)).GetProperty("reason").GetString());

            // Asking for two players with one pad connected is answered with
            // "not-enough-controllers".
            Send(run, core, new { t = "players", id = 3, count = 2 });
            Assert.Equal("not-enough-controllers", (await PostedAsync(core, "assign", 3)).GetProperty("reason").GetString());
        }
        finally
        {
            pad.Disconnect();
        }
    }

    [Fact]
    public async Task A_keyboard_request_opens_the_on_screen_keyboard_in_its_mode_and_reports_typing_and_the_result()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var (page, core) = await OpenAsync(run, run.InstallGame("dev.test.text"));
        var keyboard = Overlay<OnScreenKeyboard>(run, page);
        Send(run, core, new { t = "init" });
        await PostedAsync(core, "hello");

        // In number mode the A key is ignored and 4 is typed, so exactly one keyboardInput with
        // text "4" is posted. Enter then confirms that text.
        Send(run, core, new { t = "keyboard", id = 7, title = "Age", mode = "number", maxLength = 3 });
        Assert.True(run.Hub.Invoke(() => keyboard.IsOpen));
        run.Hub.PressKey(VirtualKey.A);
        run.Hub.PressKey(VirtualKey.Number4);
        var typed = await PostedAsync(core, "keyboardInput");
        Assert.Equal((7, "4"), (typed.GetProperty("id").GetInt32(), typed.GetProperty("text").GetString()));
        Assert.Single(Posted(core, "keyboardInput"));
        run.Hub.PressKey(VirtualKey.Enter);
        var result = await PostedAsync(core, "keyboardResult");
        Assert.Equal((7, true, "4"), (result.GetProperty("id").GetInt32(), result.GetProperty("ok").GetBoolean(), result.GetProperty("text").GetString()));
        Assert.False(run.Hub.Invoke(() => keyboard.IsOpen));

        // A request with only an id still opens the keyboard, and Escape answers it with
        // "cancelled".
        Send(run, core, new { t = "keyboard", id = 8 });
        run.Hub.PressKey(VirtualKey.Escape);
        Assert.Equal("cancelled", (await PostedAsync(core, "keyboardResult", 2)).GetProperty("reason").GetString());
    }

    [Fact]
    public async Task Playing_a_game_opens_a_play_session_and_leaving_ends_it_but_a_development_build_has_none()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var sessions = run.Service<PlaySessionTracker>();
        var (_, core) = await OpenAsync(run, run.InstallGame("dev.test.session"));
        // An ordinary game opens a play session with its package id, and its exit ends that
        // session.
        Assert.Equal("dev.test.session", (await Poll.Until(() => sessions.Current)).PackageId);
        Send(run, core, new { t = "exit" });
        await Poll.Until(() => sessions.Current is null);

        var dev = await OpenAsync(run, run.InstallGame("dev.test.devsession", development: true));
        // A missing session cannot be polled for, so the test waits 200 ms and then checks that
        // none was opened for the development build.
        await Task.Delay(200);
        Assert.Null(sessions.Current);
    }

    /// <summary>Slow: it waits for the device agent's heartbeats (every 15 s), three of them.</summary>
    [Fact]
    public async Task A_launch_command_opens_the_installed_game_the_agent_reports_it_running_and_a_stop_closes_it()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var game = run.InstallGame("dev.test.remote");
        await run.PageAsync<LibraryPage>();
        await run.SignInAsync();
        var deviceId = run.Service<IDeviceDescriptor>().Id;
        // Reads the device afresh from the server on each call.
        DeviceView Device() => server.State.Devices().Single(d => d.DeviceId == deviceId);
        await Poll.Until(() => server.State.Devices().Any(d => d.DeviceId == deviceId));

        var before = CoreWebView2.Active;
        // The launch is queued on the server; the app's own device agent picks it up and opens
        // GamePage titled with the game's name.
        server.State.QueueCommand(deviceId, "launch", game.Id);
        var page = await run.PageAsync<GamePage>();
        Assert.Equal(game.Name, run.Hub.Invoke(() => page.Title));
        var core = await Poll.Until(() => CoreWebView2.Active.FirstOrDefault(c => !before.Contains(c)));

        server.State.QueueCommand(deviceId, "stop", game.Id);
        await run.PageAsync<LibraryPage>();
        // Right after the return to the library, the device's reported Running package still names
        // the game.
        Assert.Equal(game.Id, Device().Running?.PackageId);
        await Poll.Until(() => core.IsClosed);
        // Both the launch and the stop command must end as succeeded.
        await Poll.Until(() => server.State.Commands(deviceId).All(c => c.State == "succeeded"));
    }

    [Fact]
    public async Task Malformed_unknown_foreign_or_non_string_messages_get_no_answer_and_bad_fields_read_as_zero()
    {
        using var run = HubRun.Start(server, HubRun.Profile());
        var (_, core) = await OpenAsync(run, run.InstallGame("dev.test.protocol"));

        // Broken JSON, an unknown type, an init sent as a JSON object instead of a string, and
        // init or exit from a foreign source must each get no answer. The foreign exit must also
        // leave the game open.
        run.Hub.Invoke(() => core.DeliverWebMessage("{oops"));
        Send(run, core, new { t = "dance" });
        run.Hub.Invoke(() => core.DeliverWebMessageAsJson("""{"t":"init"}"""));
        Send(run, core, new { t = "init" }, source: "https://example.com/");
        Send(run, core, new { t = "exit" }, source: "https://example.com/");
        await Task.Delay(100);
        Assert.Empty(core.PostedMessages);
        Assert.IsType<GamePage>(run.Hub.Invoke(() => run.Hub.CurrentPage));

        Send(run, core, new { t = "init" });
        await PostedAsync(core, "hello");
        // A string id and a string count both read as 0, so the answer is assign with id 0 and
        // reason "invalid-count".
        run.Hub.Invoke(() => core.DeliverWebMessage("""{"t":"players","id":"one","count":"two"}"""));
        var assign = await PostedAsync(core, "assign");
        Assert.Equal((0, "invalid-count"), (assign.GetProperty("id").GetInt32(), assign.GetProperty("reason").GetString()));
    }
}
