using Alratra.Hub.Services;
using Alratra.Hub.ViewModels;

namespace Alratra.Hub.Views;

/// <summary>
/// The sign-in page. While signed out it asks for the server, email and
/// password; once signed in it shows the account and server in use.
/// </summary>
public partial class SignInPage : ContentPage
{
    /// <summary>The page's route.</summary>
    public const string Route = "signin";

    private readonly SignInViewModel _viewModel;

    /// <summary>
    /// True while leaving the page is already in hand, so that the back
    /// paths (the top bar's button, the hardware key, or a launcher key)
    /// cannot ask Shell to navigate more than once.
    /// </summary>
    private bool _leaving;

    /// <summary>The constructor Shell uses, with its view model injected.</summary>
    public SignInPage(SignInViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
    }

    /// <inheritdoc />
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // A page revisited from the stack still holds the flag from its last exit, so it is
        // cleared here or every back path would be ignored.
        _leaving = false;
        LauncherKeys.Attach(OnLauncherKey);
        await _viewModel.InitializeAsync();

        // While signed out, focus the email so the keyboard is a tap away.
        if (_viewModel.IsSignedOut)
        {
            EmailEntry.Focus();
        }
    }

    /// <inheritdoc />
    protected override void OnDisappearing()
    {
        // Detached on the way out so launcher keys stop reaching a page that is no longer shown.
        LauncherKeys.Detach();
        base.OnDisappearing();
    }

    /// <inheritdoc />
    protected override bool OnBackButtonPressed()
    {
        Leave();
        // Returning true keeps the system from popping the page itself, leaving Leave as the only
        // path.
        return true;
    }

    private bool OnLauncherKey(LauncherKey key)
    {
        if (key != LauncherKey.Back)
        {
            // Returning false leaves every key other than Back unhandled here.
            return false;
        }

        Leave();
        return true;
    }

    private void OnBackClicked(object sender, EventArgs e) => Leave();

    private async void Leave()
    {
        if (_leaving)
        {
            return;
        }

        _leaving = true;
        try
        {
            // GoToAsync("..") pops this page; the flag stays set on success, and OnAppearing
            // clears it if the page is shown again.
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception)
        {
            // A failed navigation resets the flag so a later back press can try again.
            _leaving = false;
        }
    }
}
