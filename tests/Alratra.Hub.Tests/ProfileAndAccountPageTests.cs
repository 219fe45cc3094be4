using System.Reflection;
using System.Text;
using Alratra.Contracts.Api;
using Alratra.Host;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Store;
using Alratra.Hub.ViewModels;
using Alratra.Hub.Views;
using Alratra.Marketplace;
using Microsoft.Extensions.DependencyInjection;
using Windows.Gaming.Input;
using Windows.System;

namespace Alratra.Hub.Tests;

/// <summary>
/// A Hub started through the host's setup on a fresh data folder with no marketplace address set
/// (each test sets it through the app's own server fields), its log kept for the test to read.
/// </summary>
internal sealed class AppRun : IDisposable
{
    private readonly TempDir _data = new();
    private readonly LogWriter _log = new();

    public AppRun(PlayerProfile? profile = null)
    {
        if (profile is not null) new ProfileStore(_data["appdata/profiles"]).Link(profile);
        Hub = HubHost.Start(_data.Path, _log);
    }

    public RunningHub Hub { get; }

    public string Log => _log.ToString();

    public StoreSession Session => Hub.Services.GetRequiredService<StoreSession>();

    public ProfileStore Profiles => Hub.Services.GetRequiredService<ProfileStore>();

    public Task<TPage> PageAsync<TPage>() where TPage : Page => Hub.WaitForPageAsync<TPage>(TimeSpan.FromSeconds(20));

    public T On<T>(Func<T> work) => Hub.Invoke(work);

    /// <summary>Waits (polling on the main loop) until a condition holds.</summary>
    public async Task UntilAsync(Func<bool> condition, Func<string> state)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!On(condition))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Still {On(state)}\n{Log}");
            await Task.Delay(20);
        }
    }

    /// <summary>Waits for the next frame, whose poll has read the controllers.</summary>
    public async Task FrameAsync()
    {
        long next = On(() => Hub.Frames) + 1;
        while (On(() => Hub.Frames) < next) await Task.Delay(5);
    }

    /// <summary>The first element of a page (or view) that matches.</summary>
    public T Find<T>(Element root, Func<T, bool>? match = null) where T : Element => On(() =>
        ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<T>().First(match ?? (_ => true)));

    /// <summary>A tap as the platform reports it: each tap recognizer of the view fires (Command and Tapped).</summary>
    public void Tap(View view) => On(() =>
    {
        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
            typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tap, [view, null]);
        return 0;
    });

    public void Click(Button button) => On(() => { button.SendClicked(); return 0; });

    /// <summary>Text typed into an entry with a physical keyboard.</summary>
    public void Type(Entry entry, string text) => On(() => entry.Text = text);

    public void Dispose()
    {
        Hub.Dispose();
        _data.Dispose();
    }

    /// <summary>The host's log lines (page changes, launcher calls), readable while the hub writes.</summary>
    private sealed class LogWriter : TextWriter
    {
        private readonly StringBuilder _text = new();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value) { lock (_text) _text.Append(value); }

        public override string ToString() { lock (_text) return _text.ToString(); }
    }
}

[Collection(HubCollection.Name)]
public class ProfileAndAccountPageTests(MarketplaceFixture server)
{
    private static string NewTag() => "p" + Guid.NewGuid().ToString("N")[..10];

    private string NewAccount(string? displayName = null)
    {
        var tag = NewTag();
        server.State.Register(new RegisterRequest(tag + "@test.local", "secret1", displayName, tag));
        return tag;
    }

    private static (ProfileSetupPage Page, ProfileSetupViewModel Vm) Setup(AppRun run, ProfileSetupPage page) =>
        (page, run.On(() => (ProfileSetupViewModel)page.BindingContext));

    private static Button ButtonNamed(AppRun run, Page page, string text) => run.Find<Button>(page, b => b.Text == text);

    /// <summary>Shows the profile setup's server field with its toggle and types the address into it.</summary>
    private static void TypeServer(AppRun run, ProfileSetupPage page, string url)
    {
        run.Tap(run.Find<Label>(page, l => l.Text?.StartsWith("Marketplace: ") == true));
        Assert.True(run.On(() => page.FindByName<Border>("ServerField").IsVisible));
        run.Type(page.FindByName<Entry>("ServerEntry"), url);
    }

    [Fact]
    public async Task Sign_up_checks_the_tag_as_typed_registers_links_the_profile_and_opens_the_library()
    {
        var taken = NewAccount();
        using var run = new AppRun();
        var (page, vm) = Setup(run, await run.PageAsync<ProfileSetupPage>());
        TypeServer(run, page, server.Url);
        var tagEntry = page.FindByName<Entry>("UserNameEntry");
        var submit = ButtonNamed(run, page, "Create account");
        run.Type(page.FindByName<Entry>("EmailEntry"), "x" + taken + "@test.local");
        run.Type(page.FindByName<Entry>("PasswordEntry"), "secret1");

        run.Type(tagEntry, taken);
        await run.UntilAsync(() => vm.UserNameHint == "That gamer tag is taken.", () => $"hint {vm.UserNameHint}");
        Assert.True(run.On(() => vm.IsUserNameTaken));

        // A tag against the rules shows their message at once, and the form cannot be sent.
        run.Type(tagEntry, "no way");
        Assert.Equal(UserNameRules.GetError("no way"), run.On(() => vm.UserNameHint));
        Assert.False(run.On(() => submit.IsEnabled));
        run.Type(tagEntry, "");
        Assert.False(run.On(() => submit.IsEnabled));

        var tag = NewTag();
        run.Type(tagEntry, tag);
        await run.UntilAsync(() => vm.UserNameHint == $"{tag} is available.", () => $"hint {vm.UserNameHint}");
        Assert.True(run.On(() => vm.IsUserNameAvailable && submit.IsEnabled));
        run.Click(submit);

        await run.PageAsync<LibraryPage>();
        Assert.Equal(tag, run.Profiles.Current?.UserName);
        Assert.True(Directory.Exists(run.Profiles.CurrentFolder));
        Assert.True(run.Session.IsSignedIn);
        Assert.Equal(tag, run.Session.User?.UserName);
    }

    [Fact]
    public async Task Sign_in_switches_modes_shows_the_refusal_of_a_wrong_password_and_signs_in()
    {
        var tag = NewAccount("Test Player");
        using var run = new AppRun();
        var (page, vm) = Setup(run, await run.PageAsync<ProfileSetupPage>());
        TypeServer(run, page, server.Url);

        run.Click(ButtonNamed(run, page, "Already have an account? Sign in"));
        Assert.True(run.On(() => vm.IsSignIn && !((View)page.FindByName<Border>("UserNameField").Parent).IsVisible));
        var submit = ButtonNamed(run, page, "Sign in");
        run.Type(page.FindByName<Entry>("EmailEntry"), tag + "@test.local");
        run.Type(page.FindByName<Entry>("PasswordEntry"), "wrong-password");
        run.Click(submit);
        await run.UntilAsync(() => vm.HasError && !vm.IsBusy, () => "no refusal shown");
        Assert.Contains("password", run.On(() => vm.ErrorMessage), StringComparison.OrdinalIgnoreCase);
        Assert.False(run.Session.IsSignedIn);

        // The switch goes both ways and clears the refusal.
        run.Click(ButtonNamed(run, page, "New here? Sign up as a gamer"));
        Assert.True(run.On(() => vm.IsSignUp && !vm.HasError));
        run.Click(ButtonNamed(run, page, "Already have an account? Sign in"));

        // Signed in by gamer tag, the profile is the account's.
        run.Type(page.FindByName<Entry>("EmailEntry"), tag);
        run.Type(page.FindByName<Entry>("PasswordEntry"), "secret1");
        run.Click(submit);
        await run.PageAsync<LibraryPage>();
        Assert.Equal((tag, "Test Player"), (run.Profiles.Current?.UserName, run.Profiles.Current?.Name));
        Assert.True(run.Session.IsSignedIn);
    }

    [Fact]
    public async Task The_server_field_shows_with_its_toggle_and_sets_the_session_address()
    {
        using var run = new AppRun();
        var (page, vm) = Setup(run, await run.PageAsync<ProfileSetupPage>());
        var field = page.FindByName<Border>("ServerField");
        var before = run.Session.ServerUrl;
        Assert.False(run.On(() => field.IsVisible));

        // A partial address is refused when the form is sent, and the session keeps its own.
        TypeServer(run, page, "127.0.0.1");
        run.Type(page.FindByName<Entry>("UserNameEntry"), NewTag());
        run.Type(page.FindByName<Entry>("EmailEntry"), NewTag() + "@test.local");
        run.Type(page.FindByName<Entry>("PasswordEntry"), "secret1");
        run.Click(ButtonNamed(run, page, "Create account"));
        await run.UntilAsync(() => vm.HasError, () => "no refusal");
        Assert.Equal("The marketplace address must start with http:// or https://.", run.On(() => vm.ErrorMessage));
        Assert.Equal(before, run.Session.ServerUrl);

        run.Type(page.FindByName<Entry>("ServerEntry"), server.Url);
        Assert.NotNull(run.Find<Label>(page, l => l.Text == "Marketplace: " + server.Url));
        run.Type(page.FindByName<Entry>("UserNameEntry"), NewTag());
        await run.UntilAsync(() => run.Session.ServerUrl == server.Url, () => $"session at {run.Session.ServerUrl}");

        run.Tap(run.Find<Label>(page, l => l.Text == "Marketplace: " + server.Url));
        Assert.False(run.On(() => field.IsVisible));
    }

    private static Task GoToAsync(AppRun run, string route) => run.Hub.RunAsync(() => Shell.Current.GoToAsync(route));

    /// <summary>Fills the sign-in page (its server field too) and presses Sign in.</summary>
    private void SignIn(AppRun run, SignInPage page, string identifier, string password)
    {
        run.Type(run.Find<Entry>(page, e => e.Placeholder == "Server"), server.Url);
        run.Type(page.FindByName<Entry>("EmailEntry"), identifier);
        run.Type(run.Find<Entry>(page, e => e.Placeholder == "Password"), password);
        run.Click(ButtonNamed(run, page, "Sign in"));
    }

    [Fact]
    public async Task The_sign_in_page_refuses_a_wrong_password_signs_in_and_goes_back_then_signs_out()
    {
        var tag = NewAccount();
        using var run = new AppRun(HubRun.Profile(tag));
        await run.PageAsync<LibraryPage>();

        await GoToAsync(run, SignInPage.Route);
        var page = await run.PageAsync<SignInPage>();
        var vm = run.On(() => (SignInViewModel)page.BindingContext);
        SignIn(run, page, tag + "@test.local", "not-it");
        await run.UntilAsync(() => vm.ErrorMessage != null && !vm.IsBusy, () => "no refusal");
        Assert.Contains("password", run.On(() => vm.ErrorMessage), StringComparison.OrdinalIgnoreCase);

        SignIn(run, page, tag + "@test.local", "secret1");
        await run.PageAsync<LibraryPage>();
        Assert.True(run.Session.IsSignedIn);
        Assert.Equal(server.Url, run.Session.ServerUrl);

        await GoToAsync(run, SignInPage.Route);
        page = await run.PageAsync<SignInPage>();
        var signOut = ButtonNamed(run, page, "Sign out");
        await run.UntilAsync(() => ((View)signOut.Parent).IsVisible, () => "the signed-in panel hidden");
        run.Click(signOut);
        await run.UntilAsync(() => !((View)signOut.Parent).IsVisible, () => "the signed-in panel shown");
        Assert.False(run.Session.IsSignedIn);
    }

    [Fact]
    public async Task The_account_page_shows_the_profile_signs_in_and_out_opens_the_web_account_and_goes_back()
    {
        var tag = NewAccount();
        var profile = HubRun.Profile(tag) with { DisplayName = "Account Tester", CreatedAt = new DateTimeOffset(2024, 3, 3, 12, 0, 0, TimeSpan.Zero) };
        using var run = new AppRun(profile);
        await run.PageAsync<LibraryPage>();
        await GoToAsync(run, AccountPage.Route);
        var page = await run.PageAsync<AccountPage>();
        bool Shows(string text) => run.On(() => ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<Label>()
            .Any(l => l.Text == text && ((VisualElement)l.Parent).IsVisible));
        foreach (var text in new[] { "Account Tester", "@" + tag, tag + "@test.local", profile.CreatedAt.LocalDateTime.ToString("d MMMM yyyy") })
            Assert.True(Shows(text), text);

        // Signed out, its button opens sign-in, which comes back here signed in.
        var button = page.FindByName<Button>("SignInButton");
        Assert.Equal("Sign in to the marketplace", run.On(() => button.Text));
        run.Click(button);
        SignIn(run, await run.PageAsync<SignInPage>(), tag, "secret1");
        Assert.Same(page, await run.PageAsync<AccountPage>());
        await run.UntilAsync(() => Shows("Signed in as " + tag), () => "not signed in");
        Assert.True(Shows(run.Profiles.CurrentFolder!));

        run.Click(page.FindByName<Button>("WebButton"));
        await run.UntilAsync(() => run.Log.Contains($"launcher: open {server.Url}/account"), () => "the web account not opened");

        run.Click(button);
        await run.UntilAsync(() => button.Text == "Sign in to the marketplace", () => "still signed in");
        Assert.False(run.Session.IsSignedIn);

        run.Click(page.FindByName<Button>("LibraryButton"));
        await run.PageAsync<LibraryPage>();
    }

    private static readonly Color Highlight = Color.FromArgb("#3838C9F2");

    private static async Task PressAsync(AppRun run, Gamepad pad, GamepadButtons button)
    {
        pad.SetReading(new GamepadReading { Buttons = button });
        await run.FrameAsync();
        pad.SetReading(default);
        await run.FrameAsync();
    }

    private static List<List<Button>> Keys(OnScreenKeyboard keyboard) =>
        keyboard.FindByName<VerticalStackLayout>("KeyRows").Children.Select(r => ((Layout)r).Children.Cast<Button>().ToList()).ToList();

    private static (int Row, int Column) Where(List<List<Button>> rows, Func<Button, bool> match) =>
        rows.SelectMany((row, r) => row.Select((key, c) => (key, r, c))).Where(k => match(k.key)).Select(k => (k.r, k.c)).FirstOrDefault((-1, -1));

    /// <summary>As a player would: finds the key on the keyboard, moves to it with the d-pad and presses A.</summary>
    private static async Task PressKeyAsync(AppRun run, Gamepad pad, OnScreenKeyboard keyboard, string label)
    {
        while (true)
        {
            var (at, target, width) = run.On(() =>
            {
                var rows = Keys(keyboard);
                var t = Where(rows, b => b.Text == label);
                return (Where(rows, b => Highlight.Equals(b.BackgroundColor)), t, t.Row < 0 ? 0 : rows[t.Row].Count);
            });
            Assert.True(target.Row >= 0, $"no key {label}");
            int right = ((target.Column - at.Column) % width + width) % width;
            await PressAsync(run, pad, at == target ? GamepadButtons.A
                : at.Row != target.Row ? (at.Row < target.Row ? GamepadButtons.DPadDown : GamepadButtons.DPadUp)
                : right <= width - right ? GamepadButtons.DPadRight : GamepadButtons.DPadLeft);
            if (at == target) return;
        }
    }

    /// <summary>Types with the controller: Y shifts when the letters show the other case, LB switches to symbols and back.</summary>
    private static async Task TypeAsync(AppRun run, Gamepad pad, OnScreenKeyboard keyboard, string text)
    {
        foreach (var label in text.Select(c => c.ToString()))
        {
            for (var shown = run.On(() => Keys(keyboard).SelectMany(r => r).Select(k => k.Text).ToList()); !shown.Contains(label);
                 shown = run.On(() => Keys(keyboard).SelectMany(r => r).Select(k => k.Text).ToList()))
                await PressAsync(run, pad, shown.Contains(label, StringComparer.OrdinalIgnoreCase) ? GamepadButtons.Y : GamepadButtons.LeftShoulder);
            await PressKeyAsync(run, pad, keyboard, label);
        }
    }

    [Fact]
    public async Task Without_a_keyboard_a_field_opens_the_on_screen_keyboard_a_controller_drives_it_and_the_text_returns()
    {
        Windows.Devices.Input.KeyboardCapabilities.Present = false;
        var pad = Gamepad.Connect("Test controller");
        try
        {
            using var run = new AppRun();
            var (page, vm) = Setup(run, await run.PageAsync<ProfileSetupPage>());
            var keyboard = page.FindByName<OnScreenKeyboard>("KeyboardOverlay");
            string Title() => keyboard.IsOpen ? keyboard.FindByName<Label>("TitleLabel").Text : "closed";
            string Typed() => keyboard.FindByName<Label>("TextLabel").Text ?? "";
            string? Message() => keyboard.FindByName<Label>("MessageLabel") is { IsVisible: true } m ? m.Text : null;
            Assert.True(run.On(() => page.FindByName<Entry>("UserNameEntry").IsReadOnly));

            // The first field opens the keyboard by itself; an empty tag is refused with the rules' message.
            await run.UntilAsync(() => Title() == "Gamer tag", Title);
            await PressKeyAsync(run, pad, keyboard, "Done");
            Assert.Equal(UserNameRules.GetError(""), run.On(Message));
            await TypeAsync(run, pad, keyboard, "Pad1");
            await PressAsync(run, pad, GamepadButtons.Menu);

            // The next field follows: symbols, delete and done, and the text goes back to the field.
            await run.UntilAsync(() => Title() == "Email", Title);
            Assert.Equal("Pad1", run.On(() => page.FindByName<Entry>("UserNameEntry").Text));
            await TypeAsync(run, pad, keyboard, "p@t.tt");
            await PressKeyAsync(run, pad, keyboard, "Delete");
            Assert.Equal("p@t.t", run.On(Typed));
            await PressKeyAsync(run, pad, keyboard, "Done");
            await run.UntilAsync(() => Title() == "Password", Title);
            Assert.Equal("p@t.t", run.On(() => page.FindByName<Entry>("EmailEntry").Text));

            // B on an empty keyboard closes it and ends the guided entry; nothing is sent.
            await PressAsync(run, pad, GamepadButtons.B);
            await run.UntilAsync(() => !keyboard.IsOpen, Title);
            Assert.Equal(("Pad1", "p@t.t", ""), run.On(() => (vm.UserName, vm.Email, vm.Password)));

            // A tap on a field opens the keyboard again, with the field's text.
            run.Tap(page.FindByName<Border>("EmailField"));
            await run.UntilAsync(() => Title() == "Email" && Typed() == "p@t.t", Title);
        }
        finally
        {
            pad.Disconnect();
            Windows.Devices.Input.KeyboardCapabilities.Present = true;
        }
    }
}
