/*
 * UI tests of the hub's profile setup, sign-in and account pages, and of the on-screen keyboard,
 * each running in a HubRun against the marketplace fixture. Accounts are registered straight
 * through the server's state; the pages then sign in or sign up against them. Reads and changes of
 * views are made through run.Hub.Invoke, taps are raised through a non-public method found by
 * reflection, and a connected Gamepad drives the keyboard. Each test creates its own accounts and
 * tags, because the server outlives a single test.
 */
using System.Reflection;
using Alratra.Contracts.Api;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Store;
using Alratra.Hub.ViewModels;
using Alratra.Hub.Views;
using Windows.Gaming.Input;

namespace Alratra.Hub.Tests;

[Collection(HubCollection.Name)]
public class ProfileAndAccountPageTests(MarketplaceFixture server)
{
    /// <summary>
    /// "p" plus 10 hex digits, new for each call.
    /// </summary>
    private static string NewTag() => "p" + Guid.NewGuid().ToString("N")[..10];

    private string NewAccount(string? displayName = null)
    {
        var tag = NewTag();
        server.State.Register(new RegisterRequest(tag + "@test.local", "secret1", displayName, tag));
        return tag;
    }

    /// <summary>A tap as the platform reports it: each tap recognizer of the view fires (Command and Tapped).</summary>
    private static void Tap(HubRun run, View view) => run.Hub.Invoke(() =>
    {
        // SendTapped is not public, so it is found by reflection and invoked with the view and
        // null for each tap recognizer on the view.
        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
            typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tap, [view, null]);
    });

    /// <summary>Text typed into an entry with a physical keyboard.</summary>
    private static void Type(HubRun run, Entry entry, string text) => run.Hub.Invoke(() => entry.Text = text);

    /// <summary>
    /// The binding context is read on the hub's thread and cast to the page's view model.
    /// </summary>
    private static (ProfileSetupPage Page, ProfileSetupViewModel Vm) Setup(HubRun run, ProfileSetupPage page) =>
        (page, run.Hub.Invoke(() => (ProfileSetupViewModel)page.BindingContext));

    /// <summary>
    /// Finds the first button whose text matches exactly.
    /// </summary>
    private static Button ButtonNamed(HubRun run, Page page, string text) => run.Find<Button>(page, b => b.Text == text);

    /// <summary>Shows the profile setup's server field with its toggle and types the address into it.</summary>
    private static void TypeServer(HubRun run, ProfileSetupPage page, string url)
    {
        // Tapping the "Marketplace: …" label shows the server field; the assert checks it opened
        // before typing into it.
        Tap(run, run.Find<Label>(page, l => l.Text?.StartsWith("Marketplace: ") == true));
        Assert.True(run.Hub.Invoke(() => page.FindByName<Border>("ServerField").IsVisible));
        Type(run, page.FindByName<Entry>("ServerEntry"), url);
    }

    [Fact]
    public async Task Sign_up_checks_the_tag_as_typed_registers_links_the_profile_and_opens_the_library()
    {
        // An existing tag, so the availability check has something to report as taken.
        var taken = NewAccount();
        // Started without a server address, so each test enters one through the page.
        using var run = HubRun.Start(server, pointAtServer: false);
        var (page, vm) = Setup(run, await run.PageAsync<ProfileSetupPage>());
        TypeServer(run, page, server.Url);
        var tagEntry = page.FindByName<Entry>("UserNameEntry");
        var submit = ButtonNamed(run, page, "Create account");
        // The email differs by its "x" prefix, so only the tag collides with the existing account.
        Type(run, page.FindByName<Entry>("EmailEntry"), "x" + taken + "@test.local");
        Type(run, page.FindByName<Entry>("PasswordEntry"), "secret1");

        Type(run, tagEntry, taken);
        // The check runs as the tag is typed and answers later, so the test waits for the hint.
        await run.UntilAsync(() => vm.UserNameHint == "That gamer tag is taken.");
        Assert.True(run.Hub.Invoke(() => vm.IsUserNameTaken));

        // A tag against the rules shows their message at once, and the form cannot be sent.
        Type(run, tagEntry, "no way");
        Assert.Equal(UserNameRules.GetError("no way"), run.Hub.Invoke(() => vm.UserNameHint));
        Assert.False(run.Hub.Invoke(() => submit.IsEnabled));
        // An empty tag also keeps the form from being sent.
        Type(run, tagEntry, "");
        Assert.False(run.Hub.Invoke(() => submit.IsEnabled));

        var tag = NewTag();
        Type(run, tagEntry, tag);
        // A fresh tag is reported as available once the server answers.
        await run.UntilAsync(() => vm.UserNameHint == $"{tag} is available.");
        Assert.True(run.Hub.Invoke(() => vm.IsUserNameAvailable && submit.IsEnabled));
        run.Click(submit);

        // Sending the form creates the account and moves on to the library.
        await run.PageAsync<LibraryPage>();
        Assert.Equal(tag, run.Service<ProfileStore>().Current?.UserName);
        // The new profile has its own folder on disk, and the session is signed in as the same
        // tag.
        Assert.True(Directory.Exists(run.Service<ProfileStore>().CurrentFolder));
        Assert.True(run.Service<StoreSession>().IsSignedIn);
        Assert.Equal(tag, run.Service<StoreSession>().User?.UserName);
    }

    [Fact]
    public async Task Sign_in_switches_modes_shows_the_refusal_of_a_wrong_password_and_signs_in()
    {
        // The display name is checked later as the profile's Name.
        var tag = NewAccount("Test Player");
        using var run = HubRun.Start(server, pointAtServer: false);
        var (page, vm) = Setup(run, await run.PageAsync<ProfileSetupPage>());
        TypeServer(run, page, server.Url);

        run.Click(ButtonNamed(run, page, "Already have an account? Sign in"));
        // In sign-in mode the container around the tag field is hidden.
        Assert.True(run.Hub.Invoke(() => vm.IsSignIn && !((View)page.FindByName<Border>("UserNameField").Parent).IsVisible));
        var submit = ButtonNamed(run, page, "Sign in");
        Type(run, page.FindByName<Entry>("EmailEntry"), tag + "@test.local");
        Type(run, page.FindByName<Entry>("PasswordEntry"), "wrong-password");
        run.Click(submit);
        // Waiting for IsBusy to clear as well means the error message is the final one.
        await run.UntilAsync(() => vm.HasError && !vm.IsBusy);
        Assert.Contains("password", run.Hub.Invoke(() => vm.ErrorMessage), StringComparison.OrdinalIgnoreCase);
        Assert.False(run.Service<StoreSession>().IsSignedIn);

        // The switch goes both ways and clears the refusal.
        run.Click(ButtonNamed(run, page, "New here? Sign up as a gamer"));
        Assert.True(run.Hub.Invoke(() => vm.IsSignUp && !vm.HasError));
        run.Click(ButtonNamed(run, page, "Already have an account? Sign in"));

        // Signed in by gamer tag, the profile is the account's.
        Type(run, page.FindByName<Entry>("EmailEntry"), tag);
        Type(run, page.FindByName<Entry>("PasswordEntry"), "secret1");
        run.Click(submit);
        await run.PageAsync<LibraryPage>();
        // The profile takes both its user name and its display name from the account.
        Assert.Equal((tag, "Test Player"), (run.Service<ProfileStore>().Current?.UserName, run.Service<ProfileStore>().Current?.Name));
        Assert.True(run.Service<StoreSession>().IsSignedIn);
    }

    [Fact]
    public async Task The_server_field_shows_with_its_toggle_and_sets_the_session_address()
    {
        using var run = HubRun.Start(server, pointAtServer: false);
        var (page, vm) = Setup(run, await run.PageAsync<ProfileSetupPage>());
        var field = page.FindByName<Border>("ServerField");
        // The session's address before anything is typed, to check that a refused address does not
        // replace it.
        var before = run.Service<StoreSession>().ServerUrl;
        Assert.False(run.Hub.Invoke(() => field.IsVisible));

        // A partial address is refused when the form is sent, and the session keeps its own.
        TypeServer(run, page, "127.0.0.1");
        Type(run, page.FindByName<Entry>("UserNameEntry"), NewTag());
        Type(run, page.FindByName<Entry>("EmailEntry"), NewTag() + "@test.local");
        Type(run, page.FindByName<Entry>("PasswordEntry"), "secret1");
        run.Click(ButtonNamed(run, page, "Create account"));
        await run.UntilAsync(() => vm.HasError);
        Assert.Equal("The marketplace address must start with http:// or https://.", run.Hub.Invoke(() => vm.ErrorMessage));
        // After the refusal the session still has its earlier address.
        Assert.Equal(before, run.Service<StoreSession>().ServerUrl);

        Type(run, page.FindByName<Entry>("ServerEntry"), server.Url);
        // The label follows the typed address at once, while the session address changes later, so
        // it is waited for.
        Assert.NotNull(run.Find<Label>(page, l => l.Text == "Marketplace: " + server.Url));
        Type(run, page.FindByName<Entry>("UserNameEntry"), NewTag());
        await run.UntilAsync(() => run.Service<StoreSession>().ServerUrl == server.Url);

        // A second tap on the label hides the field again.
        Tap(run, run.Find<Label>(page, l => l.Text == "Marketplace: " + server.Url));
        Assert.False(run.Hub.Invoke(() => field.IsVisible));
    }

    /// <summary>Fills the sign-in page (its server field too) and presses Sign in.</summary>
    private void SignIn(HubRun run, SignInPage page, string identifier, string password)
    {
        // On this page the server and password entries are found by their placeholders.
        Type(run, run.Find<Entry>(page, e => e.Placeholder == "Server"), server.Url);
        Type(run, page.FindByName<Entry>("EmailEntry"), identifier);
        Type(run, run.Find<Entry>(page, e => e.Placeholder == "Password"), password);
        run.Click(ButtonNamed(run, page, "Sign in"));
    }

    [Fact]
    public async Task The_sign_in_page_refuses_a_wrong_password_signs_in_and_goes_back_then_signs_out()
    {
        var tag = NewAccount();
        using var run = HubRun.Start(server, HubRun.Profile(tag), pointAtServer: false);

        var page = await run.OpenAsync<SignInPage>(SignInPage.Route);
        var vm = run.Hub.Invoke(() => (SignInViewModel)page.BindingContext);
        // First a wrong password, so the page must show a refusal and stay open.
        SignIn(run, page, tag + "@test.local", "not-it");
        await run.UntilAsync(() => vm.ErrorMessage != null && !vm.IsBusy);
        Assert.Contains("password", run.Hub.Invoke(() => vm.ErrorMessage), StringComparison.OrdinalIgnoreCase);

        SignIn(run, page, tag + "@test.local", "secret1");
        await run.PageAsync<LibraryPage>();
        Assert.True(run.Service<StoreSession>().IsSignedIn);
        // After signing in, the session uses the address typed into the sign-in page.
        Assert.Equal(server.Url, run.Service<StoreSession>().ServerUrl);

        // Opened again while signed in, the page shows the container with the Sign out button.
        page = await run.OpenAsync<SignInPage>(SignInPage.Route);
        var signOut = ButtonNamed(run, page, "Sign out");
        await run.UntilAsync(() => ((View)signOut.Parent).IsVisible);
        run.Click(signOut);
        // Once signed out, that container is hidden again.
        await run.UntilAsync(() => !((View)signOut.Parent).IsVisible);
        Assert.False(run.Service<StoreSession>().IsSignedIn);
    }

    [Fact]
    public async Task The_account_page_shows_the_profile_signs_in_and_out_opens_the_web_account_and_goes_back()
    {
        var tag = NewAccount();
        // A display name and a fixed creation time, so the page's texts can be checked exactly.
        var profile = HubRun.Profile(tag) with { DisplayName = "Account Tester", CreatedAt = new DateTimeOffset(2024, 3, 3, 12, 0, 0, TimeSpan.Zero) };
        using var run = HubRun.Start(server, profile, pointAtServer: false);
        var page = await run.OpenAsync<AccountPage>(AccountPage.Route);
        // True when a label with exactly this text exists and its parent is visible.
        bool Shows(string text) => run.Hub.Invoke(() => ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<Label>()
            .Any(l => l.Text == text && ((VisualElement)l.Parent).IsVisible));
        // The date is shown in local time in the "d MMMM yyyy" form, built the same way here so
        // both sides use the same culture.
        foreach (var text in new[] { "Account Tester", "@" + tag, tag + "@test.local", profile.CreatedAt.LocalDateTime.ToString("d MMMM yyyy") })
            Assert.True(Shows(text), text);

        // Signed out, its button opens sign-in, which comes back here signed in.
        var button = page.FindByName<Button>("SignInButton");
        Assert.Equal("Sign in to the marketplace", run.Hub.Invoke(() => button.Text));
        run.Click(button);
        // Signs in by tag rather than email, from the sign-in page the account button opened.
        SignIn(run, await run.PageAsync<SignInPage>(), tag, "secret1");
        // Signing in returns to the same AccountPage instance rather than a new one.
        Assert.Same(page, await run.PageAsync<AccountPage>());
        await run.UntilAsync(() => Shows("Signed in as " + tag));
        Assert.True(Shows(run.Service<ProfileStore>().CurrentFolder!));

        run.Click(page.FindByName<Button>("WebButton"));
        // The web button asks the launcher to open the server's /account address, which the run's
        // log shows.
        await Poll.Until(() => run.Log.Contains($"launcher: open {server.Url}/account"));

        // While signed in, the same button signs out and its text goes back.
        run.Click(button);
        await run.UntilAsync(() => button.Text == "Sign in to the marketplace");
        Assert.False(run.Service<StoreSession>().IsSignedIn);

        run.Click(page.FindByName<Button>("LibraryButton"));
        await run.PageAsync<LibraryPage>();
    }

    /// <summary>
    /// The background of the selected key; the tests find the selection by comparing each key's
    /// background with this colour.
    /// </summary>
    private static readonly Color Highlight = Color.FromArgb("#3838C9F2");

    /// <summary>
    /// Each child of "KeyRows" is one row layout, and each child of a row is cast to Button.
    /// </summary>
    private static List<List<Button>> Keys(OnScreenKeyboard keyboard) =>
        keyboard.FindByName<VerticalStackLayout>("KeyRows").Children.Select(r => ((Layout)r).Children.Cast<Button>().ToList()).ToList();

    /// <summary>
    /// Scans rows from top to bottom and keys from left to right and returns the first match, or
    /// (-1, -1) when none matches.
    /// </summary>
    private static (int Row, int Column) Where(List<List<Button>> rows, Func<Button, bool> match) =>
        rows.SelectMany((row, r) => row.Select((key, c) => (key, r, c))).Where(k => match(k.key)).Select(k => (k.r, k.c)).FirstOrDefault((-1, -1));

    /// <summary>As a player would: finds the key on the keyboard, moves to it with the d-pad and presses A.</summary>
    private static async Task PressKeyAsync(HubRun run, Gamepad pad, OnScreenKeyboard keyboard, string label)
    {
        // Each pass reads the keyboard again and presses one button, until the highlight reaches
        // the key and A is pressed.
        while (true)
        {
            var (at, target, width) = run.Hub.Invoke(() =>
            {
                var rows = Keys(keyboard);
                var t = Where(rows, b => b.Text == label);
                // The target row's width, or 0 when the key is missing, which the assert below
                // then reports.
                return (Where(rows, b => Highlight.Equals(b.BackgroundColor)), t, t.Row < 0 ? 0 : rows[t.Row].Count);
            });
            Assert.True(target.Row >= 0, $"no key {label}");
            // Steps to the right with wrapping, kept in 0..width-1 because C#'s % can be negative.
            // For example, width 10, at column 8 and target 1: (1 - 8) % 10 = -7, then +10 = 3, so
            // 3 steps right against 7 left.
            int right = ((target.Column - at.Column) % width + width) % width;
            // Row first, up or down, then the shorter way around the row; a tie goes right.
            await run.PressAsync(pad, at == target ? GamepadButtons.A
                : at.Row != target.Row ? (at.Row < target.Row ? GamepadButtons.DPadDown : GamepadButtons.DPadUp)
                : right <= width - right ? GamepadButtons.DPadRight : GamepadButtons.DPadLeft);
            if (at == target) return;
        }
    }

    /// <summary>Types with the controller: Y shifts when the letters show the other case, LB switches to symbols and back.</summary>
    private static async Task TypeAsync(HubRun run, Gamepad pad, OnScreenKeyboard keyboard, string text)
    {
        foreach (var label in text.Select(c => c.ToString()))
        {
            // The key labels are read again after each press. If the character is shown in the
            // other case, Y changes case; otherwise LB switches layout, until the label appears.
            for (var shown = run.Hub.Invoke(() => Keys(keyboard).SelectMany(r => r).Select(k => k.Text).ToList()); !shown.Contains(label);
                 shown = run.Hub.Invoke(() => Keys(keyboard).SelectMany(r => r).Select(k => k.Text).ToList()))
                await run.PressAsync(pad, shown.Contains(label, StringComparer.OrdinalIgnoreCase) ? GamepadButtons.Y : GamepadButtons.LeftShoulder);
            await PressKeyAsync(run, pad, keyboard, label);
        }
    }

    [Fact]
    public async Task Without_a_keyboard_a_field_opens_the_on_screen_keyboard_a_controller_drives_it_and_the_text_returns()
    {
        // With no keyboard reported, fields open the on-screen keyboard. The finally block
        // restores this and disconnects the pad so later tests are not affected.
        Windows.Devices.Input.KeyboardCapabilities.Present = false;
        var pad = Gamepad.Connect("Test controller");
        try
        {
            using var run = HubRun.Start(server, pointAtServer: false);
            var (page, vm) = Setup(run, await run.PageAsync<ProfileSetupPage>());
            var keyboard = page.FindByName<OnScreenKeyboard>("KeyboardOverlay");
            // "closed" stands for the keyboard being shut, so waits can compare titles.
            string Title() => keyboard.IsOpen ? keyboard.FindByName<Label>("TitleLabel").Text : "closed";
            string Typed() => keyboard.FindByName<Label>("TextLabel").Text ?? "";
            string? Message() => keyboard.FindByName<Label>("MessageLabel") is { IsVisible: true } m ? m.Text : null;
            // Without a keyboard the entry is read-only, so text can only come from the on-screen
            // keyboard.
            Assert.True(run.Hub.Invoke(() => page.FindByName<Entry>("UserNameEntry").IsReadOnly));

            // The first field opens the keyboard by itself; an empty tag is refused with the rules' message.
            await run.UntilAsync(() => Title() == "Gamer tag");
            // Done on an empty tag keeps the keyboard open and shows the rules' message for an
            // empty tag.
            await PressKeyAsync(run, pad, keyboard, "Done");
            Assert.Equal(UserNameRules.GetError(""), run.Hub.Invoke(Message));
            // "P" needs the shift and "1" needs the other layout.
            await TypeAsync(run, pad, keyboard, "Pad1");
            // Menu ends this field, and the keyboard moves on to Email.
            await run.PressAsync(pad, GamepadButtons.Menu);

            // The next field follows: symbols, delete and done, and the text goes back to the field.
            await run.UntilAsync(() => Title() == "Email");
            Assert.Equal("Pad1", run.Hub.Invoke(() => page.FindByName<Entry>("UserNameEntry").Text));
            await TypeAsync(run, pad, keyboard, "p@t.tt");
            await PressKeyAsync(run, pad, keyboard, "Delete");
            Assert.Equal("p@t.t", run.Hub.Invoke(Typed));
            // Done writes the text back to the Email entry and moves on to Password.
            await PressKeyAsync(run, pad, keyboard, "Done");
            await run.UntilAsync(() => Title() == "Password");
            Assert.Equal("p@t.t", run.Hub.Invoke(() => page.FindByName<Entry>("EmailEntry").Text));

            // B on an empty keyboard closes it and ends the guided entry; nothing is sent.
            await run.PressAsync(pad, GamepadButtons.B);
            await run.UntilAsync(() => !keyboard.IsOpen);
            // The two fields kept their text, the password stayed empty, and nothing was sent.
            Assert.Equal(("Pad1", "p@t.t", ""), run.Hub.Invoke(() => (vm.UserName, vm.Email, vm.Password)));

            // A tap on a field opens the keyboard again, with the field's text.
            Tap(run, page.FindByName<Border>("EmailField"));
            await run.UntilAsync(() => Title() == "Email" && Typed() == "p@t.t");
        }
        finally
        {
            pad.Disconnect();
            Windows.Devices.Input.KeyboardCapabilities.Present = true;
        }
    }
}
