/*
 * Shows the local player profile and the marketplace sign-in state to a view, reading profile and
 * session values through on every get. RefreshAsync reloads the session, syncs IsSignedIn and
 * announces the read-through properties, so it must run before the view shows current values.
 * ToggleSignInCommand either opens the sign-in page or signs out, and OpenWebAccountCommand opens
 * the account page; both report failures through ErrorMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Alratra.Hub.Core.Profiles;
using Alratra.Hub.Core.Store;

namespace Alratra.Hub.ViewModels;

/// <summary>
/// Whose copy of Hub this is, and the way in and out of the marketplace.
/// </summary>
public partial class AccountViewModel : ObservableObject
{
    private readonly ProfileStore _profiles;
    private readonly MarketplaceClient _client;
    private readonly ILogger<AccountViewModel> _logger;

    public AccountViewModel(ProfileStore profiles, MarketplaceClient client, ILogger<AccountViewModel> logger)
    {
        _profiles = profiles;
        _client = client;
        _logger = logger;
    }

    public string Name => _profiles.Current?.Name ?? "Player";

    public string UserName =>
        _profiles.Current is { } p ? "@" + p.UserName : string.Empty;

    public string Email => _profiles.Current?.Email ?? string.Empty;

    /// <summary>
    /// Name falls back to "Player" when no profile is loaded, giving "P"; "?" appears only for a
    /// profile whose name is empty.
    /// </summary>
    public string Initial => Name.Length > 0 ? char.ToUpperInvariant(Name[0]).ToString() : "?";

    public string ServerUrl => _client.Session.ServerUrl;

    public string ProfileFolder => _profiles.CurrentFolder ?? string.Empty;

    public string MemberSince =>
        _profiles.Current?.CreatedAt.LocalDateTime.ToString("d MMMM yyyy") ?? string.Empty;

    /// <summary>
    /// The generated setter raises nothing when the value is unchanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MarketplaceStatus), nameof(SignInLabel), nameof(SignInDetail))]
    [NotifyCanExecuteChangedFor(nameof(ToggleSignInCommand))]
    public partial bool IsSignedIn { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ToggleSignInCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    public string MarketplaceStatus =>
        IsSignedIn ? "Signed in as " + (_client.Session.User?.DisplayName ?? Name) : "Not signed in";

    public string SignInLabel => IsSignedIn ? "Sign out of the marketplace" : "Sign in to the marketplace";

    public string SignInDetail => IsSignedIn
        ? "You stay a player on this device; installing and updating titles will ask you to sign in again"
        : "Needed to install and update titles from the Store";

    /// <summary>
    /// Trimming trailing slashes keeps a server address ending in "/" from yielding a double slash
    /// before "account".
    /// </summary>
    public string AccountUrl => ServerUrl.TrimEnd('/') + "/account";

    public async Task RefreshAsync()
    {
        try
        {
            await _client.Session.LoadAsync();
        }
        catch (Exception ex)
        {
            // A failed load is only logged; the code below still reads whatever state the session
            // holds.
            _logger.LogWarning(ex, "Could not read the marketplace session");
        }

        IsSignedIn = _client.Session.IsSignedIn;
        // These getters have no change events of their own, so they are announced by hand;
        // MarketplaceStatus is included because the display name can change while IsSignedIn keeps
        // its value.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(Email));
        OnPropertyChanged(nameof(Initial));
        OnPropertyChanged(nameof(MemberSince));
        OnPropertyChanged(nameof(ProfileFolder));
        OnPropertyChanged(nameof(ServerUrl));
        OnPropertyChanged(nameof(AccountUrl));
        OnPropertyChanged(nameof(MarketplaceStatus));
    }

    private bool CanToggleSignIn() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanToggleSignIn))]
    private async Task ToggleSignInAsync()
    {
        ErrorMessage = null;

        if (!IsSignedIn)
        {
            try
            {
                // Signing in happens on another page, so IsSignedIn is left alone; in this class
                // it becomes true only through RefreshAsync.
                await Shell.Current.GoToAsync("signin");
            }
            catch
            {
                // Navigation is unavailable; stay on this page.
            }
            return;
        }

        // Blocks a second sign-out while this one runs; on failure IsSignedIn stays true.
        IsBusy = true;
        try
        {
            await _client.SignOutAsync();
            IsSignedIn = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sign-out failed");
            ErrorMessage = "Could not sign out: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenWebAccountAsync()
    {
        ErrorMessage = null;
        try
        {
            // A false result and an exception both end in the same message naming the address.
            if (!await Launcher.Default.TryOpenAsync(AccountUrl))
                ErrorMessage = "Open " + AccountUrl + " in a browser to manage your account.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open {Url}", AccountUrl);
            ErrorMessage = "Open " + AccountUrl + " in a browser to manage your account.";
        }
    }
}
