/*
 * Drives a sign-in screen for a marketplace server by copying the client's session state into
 * bindable properties, checking the server address, and signing in or out through the client. On
 * success it returns to the previous page. IsBusy gates both commands, and changes to email,
 * password or IsBusy re-evaluate whether sign-in can run. InitializeAsync loads the stored session
 * and then replaces the values the constructor copied.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Alratra.Hub.Core.Store;

namespace Alratra.Hub.ViewModels;

public partial class SignInViewModel : ObservableObject
{
    readonly MarketplaceClient client;
    readonly ILogger<SignInViewModel> logger;

    /// <summary>
    /// Changing the server address also raises change notification for RegisterUrl, which is
    /// derived from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RegisterUrl))]
    string serverUrl;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    string email;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    string password;

    /// <summary>
    /// Both commands are disabled while either one runs, so a second tap cannot start an
    /// overlapping sign-in or sign-out.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand), nameof(SignOutCommand))]
    bool isBusy;

    [ObservableProperty]
    string? errorMessage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSignedOut), nameof(SignedInAs))]
    bool isSignedIn;

    public SignInViewModel(MarketplaceClient client, ILogger<SignInViewModel> logger)
    {
        this.client = client;
        this.logger = logger;
        serverUrl = client.Session.ServerUrl;
        email = string.Empty;
        password = string.Empty;
        isSignedIn = client.Session.IsSignedIn;
    }

    public bool IsSignedOut => !IsSignedIn;
    public string SignedInAs
         => client.Session.User is { } user
         ? $"{user.DisplayName}  ·  {user.Email}"
         : string.Empty;
    public string RegisterUrl => ServerUrl.TrimEnd('/') + "/register";

    /// <summary>Loads the stored session and refreshes the server address and sign-in state.</summary>
    public async Task InitializeAsync()
    {
        await client.Session.LoadAsync();
        ServerUrl = client.Session.ServerUrl;
        IsSignedIn = client.Session.IsSignedIn;
    }

    /// <summary>
    /// The email must contain a non-whitespace character, but the password is checked untrimmed, so
    /// spaces alone count.
    /// </summary>
    bool CanSignIn() => !IsBusy && Email.Trim().Length > 0 && Password.Length > 0;

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    async Task SignInAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Only absolute http or https addresses pass this check. For example, "host.example"
            // does not parse as absolute, so the message is shown without contacting any server.
            if (!Uri.TryCreate(ServerUrl.Trim(), UriKind.Absolute, out var server)
                || (server.Scheme != Uri.UriSchemeHttp && server.Scheme != Uri.UriSchemeHttps))
            {
                ErrorMessage = "The server address must start with http:// or https://.";
                return;
            }

            // The address is stored before sign-in is attempted, so it stays saved even if sign-in
            // then fails.
            await client.Session.SetServerUrlAsync(server.ToString());
            var user = await client.SignInAsync(
                Email,
                Password,
                DeviceInfo.Current.Name);

            logger.LogInformation("Signed in to the marketplace as {Email}", user.Email);

            Password = string.Empty;          // don't keep secrets on screen
            IsSignedIn = true;

            // Back to whatever page opened sign-in.
            await Shell.Current.GoToAsync("..");
        }
        catch (MarketplaceException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Sign-in failed");
            // Any other exception is logged and reported as a connection failure, while a
            // MarketplaceException message is shown unchanged and is not logged.
            ErrorMessage = $"Could not reach {ServerUrl}: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    bool CanSignOut() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSignOut))]
    async Task SignOutAsync()
    {
        IsBusy = true;
        try
        {
            await client.SignOutAsync();
            // There is no catch here, so if sign-out throws, IsSignedIn stays unchanged and the
            // exception leaves the method, while finally still clears IsBusy.
            IsSignedIn = false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
