using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Devices;
using Alratra.Contracts.Api;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Store;

namespace Alratra.Hub.ViewModels;

/// <summary>
/// Sign in or sign up as a gamer. The profile is derived from the marketplace account -
/// the gamer tag is the account's UserName.
/// </summary>
public partial class ProfileSetupViewModel : ObservableObject
{
    /// <summary>How long to wait after the last keystroke before asking the server.</summary>
    private static readonly TimeSpan CheckDelay = TimeSpan.FromMilliseconds(350);

    private readonly ProfileStore _profiles;
    private readonly MarketplaceClient _client;
    private readonly ILogger<ProfileSetupViewModel> _logger;

    /// <summary>The in-flight availability check, cancelled as the tag changes.</summary>
    private CancellationTokenSource? _check;

    /// <summary>The last live availability result, so submit can use it without asking twice.</summary>
    private UserNameAvailabilityDto? _lastCheck;

    public ProfileSetupViewModel(ProfileStore profiles, MarketplaceClient client, ILogger<ProfileSetupViewModel> logger)
    {
        _profiles = profiles;
        _client = client;
        _logger = logger;
        ServerUrl = client.Session.ServerUrl;
    }

    /// <summary>The longest gamer tag the form accepts.</summary>
    public int MaxUserNameLength => UserNameRules.MaxLength;

    /// <summary>
    /// True for "new to Alratra" - the one-time choice when no profile exists. An existing
    /// player re-enters the card through Settings and only ever signs in.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignIn), nameof(Heading), nameof(Subheading), nameof(SubmitLabel), nameof(SwitchLabel), nameof(IdentifierPlaceholder), nameof(Initial))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    public partial bool IsSignUp { get; set; } = true;

    /// <summary>Sign-up creates an account; sign-in only ever finds an existing one.</summary>
    public bool IsSignIn => !IsSignUp;
    public string Heading => IsSignUp ? "Sign up as a gamer" : "Sign in";

    public string Subheading => IsSignUp
        ? "Your gamer tag is your marketplace account. Your games and saves are kept under it."
        : "Use your Alratra Marketplace account. Your saves are kept under its gamer tag.";

    public string SubmitLabel => IsSignUp ? "Create account" : "Sign in";
    public string SwitchLabel => IsSignUp ? "Already have an account? Sign in" : "New here? Sign up as a gamer";
    public string IdentifierPlaceholder => IsSignUp ? "Email" : "Email or gamer tag";

    /// <summary>The marketplace this device talks to. Normally the public one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerLabel))]
    public partial string ServerUrl { get; set; } = string.Empty;

    /// <summary>A read-only "(server)" line that surfaces the normally hidden server URL.</summary>
    public string ServerLabel => "Marketplace: " + ServerUrl;

    /// <summary>
    /// The Profile drawer puts the server address away under a "more" toggle; this reshows it with
    /// a tap and hides it again with the next tap while signed out.
    /// </summary>
    [ObservableProperty]
    public partial bool IsServerVisible { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initial))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    public partial string UserName { get; set; } = string.Empty;

    /// <summary>The gamer-tag rule, or the result of the live check once it returns.</summary>
    [ObservableProperty]
    public partial string? UserNameHint { get; set; }

    /// <summary>The gamer tag breaks the rules or is already taken on the marketplace.</summary>
    [ObservableProperty]
    public partial bool IsUserNameTaken { get; set; }

    /// <summary>Available on the server right now - shown without waiting for the submit.</summary>
    [ObservableProperty]
    public partial bool IsUserNameAvailable { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initial))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    public partial string Email { get; set; } = string.Empty;

    /// <summary>Not prefilled - the player types it once.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    public partial string Password { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand), nameof(SwitchModeCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorMessage { get; set; }

    public bool HasError => ErrorMessage != null;

    /// <summary>The avatar placeholder letter - whatever identifies this person right now.</summary>
    public string Initial
    {
        get
        {
            // Sign-in shows the identifier field's first letter, since the gamer tag field is not
            // used in that mode.
            var source = (IsSignUp ? UserName : Email).Trim();
            return source.Length == 0 ? "" : char.ToUpperInvariant(source[0]).ToString();
        }
    }

    /// <summary>Fired once sign-in/sign-up succeeds and the profile is saved.</summary>
    public event EventHandler? ProfileCreated;

    /// <summary>
    /// Load the marketplace session off the UI thread, so the first sign-in does not block
    /// while secure storage is opened.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _client.Session.LoadAsync();
        // Reread after loading, because the stored session may hold a different server than the
        // constructor saw.
        ServerUrl = _client.Session.ServerUrl;
    }

    /// <summary>
    /// React to the gamer tag changing. The server's word is what matters - it is where uniqueness
    /// is really enforced - so this asks rather than guessing, after a beat so a burst of
    /// keystrokes is one lookup.
    /// </summary>
    private void ScheduleUserNameCheck(string tag)
    {
        _check?.Cancel();
        // Clearing the cached result here keeps submit from rejecting a tag that no longer matches
        // what the player typed.
        _lastCheck = null;
        IsUserNameTaken = false;
        IsUserNameAvailable = false;

        // An empty tag shows no hint at all rather than the rule text, so a blank form is not
        // flagged before the player types.
        if (tag.Length == 0)
        {
            UserNameHint = null;
            return;
        }

        var rule = UserNameRules.GetError(tag);
        if (rule != null)
        {
            UserNameHint = rule;
            // A rule failure reuses the "taken" flag so the view shows it the same way as a server
            // refusal.
            IsUserNameTaken = true;
            return;
        }

        UserNameHint = "Checking…";

        // The local copy lets the check run against its own token even after _check is replaced by
        // a newer keystroke's source.
        var check = _check = new CancellationTokenSource();
        // Fire-and-forget: CheckUserNameAsync catches every exception itself, so nothing is left
        // unobserved.
        _ = CheckUserNameAsync(tag, check.Token);
    }

    /// <summary>
    /// Ask the marketplace whether this gamer tag is free.
    /// </summary>
    private async Task CheckUserNameAsync(string tag, CancellationToken ct)
    {
        try
        {
            await Task.Delay(CheckDelay, ct);
            if (!TryServerUri(out var uri))
            {
                // The address is being edited too - there is nothing to ask until it is whole.
                UserNameHint = "Checked when the account is created.";
                return;
            }

            // The session must be loaded before the server URL is set, or the later load could
            // replace the address being checked.
            await _client.Session.LoadAsync();
            await _client.Session.SetServerUrlAsync(uri.ToString());
            var result = await _client.CheckUserNameAsync(tag, ct);
            // A newer keystroke may cancel the token after the server has answered; the stale
            // result must not overwrite the newer hint.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            _lastCheck = result;
            IsUserNameAvailable = result.IsAvailable;
            IsUserNameTaken = !result.IsAvailable;
            UserNameHint = result.IsAvailable ? $"{result.UserName} is available." : result.Reason ?? "That gamer tag can't be used.";
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer keystroke - nothing to say.
        }
        catch (Exception ex)
        {
            // A failure after cancellation belongs to a superseded check, so its hint is not
            // shown.
            if (!ct.IsCancellationRequested)
            {
                _logger.LogDebug(ex, "Gamer tag check failed");
                // A server that is down or too old to know the route should never block the form -
                // the submit records the same answer a moment later.
                UserNameHint = "Couldn't reach the marketplace; the tag is checked when the account is created.";
            }
        }
    }

    private bool CanSubmit()
    {
        if (IsBusy || Password.Length == 0)
        {
            return false;
        }

        // Sign-in accepts an email or a gamer tag, so only non-empty is required; sign-up needs a
        // valid tag, an "@" and at least 6 characters of password.
        return IsSignIn
            ? Email.Trim().Length > 0
            : UserNameRules.IsValid(UserName.Trim()) && Email.Contains('@') && Password.Length >= 6;
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            if (!TryServerUri(out var uri))
            {
                ErrorMessage = "The marketplace address must start with http:// or https://.";
                return;
            }

            // The live check already found this very tag taken - no need to ask the server again.
            if (IsSignUp && _lastCheck is { IsAvailable: false } taken &&
                string.Equals(taken.UserName, UserName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = taken.Reason ?? "That gamer tag is already taken.";
                return;
            }

            // Any in-flight check is answering a keystroke that has already been submitted.
            _check?.Cancel();

            await _client.Session.LoadAsync();
            await _client.Session.SetServerUrlAsync(uri.ToString());

            var device = DeviceInfo.Current.Name;
            var user = IsSignUp
                ? await _client.SignUpAsync(UserName.Trim(), Email.Trim(), Password, device)
                : await _client.SignInAsync(Email.Trim(), Password, device);

            // An empty GUID is rejected as well, so a profile is never linked to an all-zero
            // account id.
            if (!Guid.TryParse(user.Id, out var userId) || userId == Guid.Empty)
            {
                ErrorMessage = "The marketplace returned an account id that is not a GUID.";
                return;
            }

            var profile = new PlayerProfile(
                userId,
                user.UserName ?? UserName.Trim(),
                user.DisplayName,
                user.Email,
                _client.Session.ServerUrl,
                DateTimeOffset.UtcNow);

            // Link returns an error message or null; a non-null result stops the flow before the
            // event fires.
            ErrorMessage = _profiles.Link(profile);
            if (ErrorMessage != null)
            {
                return;
            }

            _logger.LogInformation("Profile {Tag} linked to marketplace account {Id}", profile.UserName, profile.AccountId);
            // The password is cleared only on success, so a failed attempt can be retried without
            // retyping it.
            Password = string.Empty;
            ProfileCreated?.Invoke(this, EventArgs.Empty);
        }
        catch (MarketplaceException ex)
        {
            ErrorMessage = ex.Message;
            // A 409 is this form's own signal: refresh the hint so the player sees it under the tag.
            if (IsSignUp && ex.Status == System.Net.HttpStatusCode.Conflict)
            {
                IsUserNameTaken = true;
                IsUserNameAvailable = false;
                UserNameHint = ex.Message;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gamer sign-up/sign-in failed against {Server}", ServerUrl);
            ErrorMessage = $"Could not reach {ServerUrl}: {ex.Message}";
        }
        finally
        {
            // Runs on every early return too, so the form never stays locked after a validation
            // message.
            IsBusy = false;
        }
    }

    private bool CanSwitchMode() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSwitchMode))]
    private void SwitchMode() => IsSignUp = !IsSignUp;

    [RelayCommand]
    private void ToggleServer() => IsServerVisible = !IsServerVisible;

    /// <summary>Parse the server address; only ever http or https.</summary>
    private bool TryServerUri(out Uri? uri)
    {
        uri = null;
        return Uri.TryCreate(ServerUrl.Trim(), UriKind.Absolute, out var parsed)
            && (parsed.Scheme == "http" || parsed.Scheme == "https")
            && (uri = parsed) != null;
    }

    /// <summary>Runs only when the mode actually changes, not on construction.</summary>
    partial void OnIsSignUpChanged(bool value)
    {
        ErrorMessage = null;
        if (value)
        {
            // Switching back to sign-up rechecks the current tag, because sign-in mode may have
            // left the hint stale.
            ScheduleUserNameCheck(UserName.Trim());
        }
    }

    /// <summary>
    /// The tag is trimmed before checking, so trailing spaces do not trigger a separate lookup or a
    /// rule error.
    /// </summary>
    partial void OnUserNameChanged(string value) => ScheduleUserNameCheck(value.Trim());
}
