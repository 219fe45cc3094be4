/*
 * Runs the settings screen from both touch and launcher keys. Click handlers and OnLauncherKey
 * call the same view-model actions and confirmation flows, and an index into an ordered button
 * array tracks where the focus ring sits. OnAppearing attaches the key handler and renders both
 * before and after the view model refreshes; OnDisappearing detaches it and cancels the menu.
 * While the confirmation menu is open, keys go to the menu and each action method returns early.
 * Erasing everything replaces the window's page with profile setup, and leaving navigates back
 * once, guarded by a flag.
 */
using Microsoft.Extensions.DependencyInjection;
using Alratra.Hub.Services;
using Alratra.Hub.ViewModels;

namespace Alratra.Hub.Views;

/// <summary>The settings page, registered under <see cref="Route"/>.</summary>
public partial class SettingsPage : ContentPage
{
    /// <summary>The route this page is registered under.</summary>
    public const string Route = "settings";

    readonly SettingsViewModel _viewModel;
    readonly IServiceProvider _services;

    /// <summary>The actions, top to bottom.</summary>
    readonly Button[] _actions;
    /// <summary>
    /// Index into _actions of the focused button; Render moves it to LibraryButton when it points
    /// at a hidden one.
    /// </summary>
    int _selected;
    /// <summary>
    /// Set while a back navigation is in flight so repeated back presses or taps start only one.
    /// </summary>
    bool _leaving;

    /// <summary>Creates the settings page.</summary>
    /// <param name="viewModel">The settings view model.</param>
    /// <param name="services">Used once the data is erased, to show the profile page.</param>
    public SettingsPage(SettingsViewModel viewModel, IServiceProvider services)
    {
        InitializeComponent();

        BindingContext = _viewModel = viewModel;
        _services = services;
        // The array order is the Up/Down order that Move walks, so a reordered array changes
        // keyboard navigation.
        _actions = [DeleteGamesButton, EraseButton, SoundsButton, GraphicsButton, DeveloperModeButton, DeveloperFolderButton, CheckUpdatesButton, InstallUpdateButton, LibraryButton];

        // Removed again only in OnEverythingErased, once the page is being replaced.
        _viewModel.EverythingErased += OnEverythingErased;
    }

    /// <inheritdoc />
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Cleared so Leave works again when the page reappears after an earlier leave.
        _leaving = false;

        LauncherKeys.Attach(OnLauncherKey);
        // Rendering first shows the focus ring at once; the second Render follows the refresh,
        // which can change which buttons are visible.
        Render();
        await _viewModel.RefreshAsync();
        Render();
    }

    /// <inheritdoc />
    protected override void OnDisappearing()
    {
        LauncherKeys.Detach();
        // Closes any confirmation menu left open as the page goes away.
        Menu.Cancel();

        base.OnDisappearing();
    }

    /// <inheritdoc />
    protected override bool OnBackButtonPressed()
    {
        // Back while the menu is open closes only the menu; returning true marks the press as
        // handled.
        if (Menu.IsOpen)
        {
            Menu.Cancel();

            return true;
        }

        Leave();

        return true;
    }

    bool OnLauncherKey(LauncherKey key)
    {
        // Every key is consumed while the menu is open, including ones the switch ignores, so none
        // reach page navigation.
        if (Menu.IsOpen)
        {
            switch (key)
            {
                case LauncherKey.Up:
                    Menu.Move(-1);

                    break;
                case LauncherKey.Down:
                    Menu.Move(1);

                    break;
                case LauncherKey.Activate:
                    Menu.Choose();

                    break;
                case LauncherKey.Back:
                    Menu.Cancel();

                    break;
            }

            return true;
        }

        switch (key)
        {
            case LauncherKey.Up:
                Move(-1);

                return true;
            case LauncherKey.Down:
                Move(1);

                return true;
            case LauncherKey.Activate:
                // Activation dispatches on which button is selected; async actions run without
                // being awaited, with the task discarded.
                var button = _actions[_selected];

                if (button == LibraryButton) Leave();
                else if (button == DeleteGamesButton) _ = ConfirmDeleteGamesAsync();
                else if (button == EraseButton) _ = ConfirmEraseAsync();
                else if (button == SoundsButton) _viewModel.ToggleSounds();
                else if (button == GraphicsButton) _viewModel.CycleGraphics();
                else if (button == DeveloperModeButton) ToggleDeveloperMode();
                else if (button == DeveloperFolderButton) _ = ChooseDeveloperFolderAsync();
                else if (button == CheckUpdatesButton) _ = CheckForUpdatesAsync();
                else if (button == InstallUpdateButton) _ = ConfirmInstallUpdateAsync();

                return true;
            case LauncherKey.Back:
                Leave();

                return true;
            default:
                // Keys not handled here return false so they are not marked as handled.
                return false;
        }
    }

    void Move(int delta)
    {
        // Scans from the next index in the direction of delta, skipping hidden buttons; e.g. with
        // _selected 2, delta 1 and buttons 3 and 4 hidden, selection lands on 5. If no shown
        // button lies that way, selection and rendering stay unchanged.
        for (var i = _selected + delta; i >= 0 && i < _actions.Length; i += delta)
        {
            if (!IsShown(_actions[i]))
                continue;

            _selected = i;
            Render();

            return;
        }
    }

    void Render()
    {
        // A button may be hidden, so the ring must not sit on a hidden button.
        if (!IsShown(_actions[_selected]))
            _selected = Array.IndexOf(_actions, LibraryButton);

        // Exactly one action shows the focused ring; all others are drawn unfocused.
        for (var i = 0; i < _actions.Length; i++)
            FocusRing.Apply(_actions[i], i == _selected);

        // Scrolling is skipped while the button has no platform handler yet.
        if (_actions[_selected].Handler is not null)
            _ = ActionsScroller.ScrollToAsync(_actions[_selected], ScrollToPosition.MakeVisible, animated: true);

        // The back button never takes the ring.
        FocusRing.Apply(BackButton, focused: false);
    }

    /// <summary>Whether a button is laid out, so the ring never lands on one that is hidden.</summary>
    bool IsShown(Button button) => button.IsVisible && (button.Parent != DeveloperSection || DeveloperSection.IsVisible);

    void OnSoundsClicked(object? sender, EventArgs e) => _viewModel.ToggleSounds();

    void OnGraphicsClicked(object? sender, EventArgs e) => _viewModel.CycleGraphics();

    void OnDeveloperModeClicked(object? sender, EventArgs e) => ToggleDeveloperMode();

    async void OnDeveloperFolderClicked(object? sender, EventArgs e) => await ChooseDeveloperFolderAsync();

    void ToggleDeveloperMode()
    {
        _viewModel.ToggleDeveloperMode();
        Render();
    }

    async Task ChooseDeveloperFolderAsync()
    {
        // Does nothing while a menu is open or developer mode is off, which covers both key and
        // click entry.
        if (Menu.IsOpen || !_viewModel.IsDeveloperEnabled)
            return;

        try
        {
            var folder = await DeveloperFolderPicker.PickAsync();

            // A null result leaves the folder unchanged.
            if (folder is not null)
                _viewModel.SetDeveloperFolder(folder);
        }
        catch (Exception ex)
        {
            // Picker failures are shown through the view model's error message rather than thrown.
            _viewModel.ErrorMessage = "Could not open the folder picker: " + ex.Message;
        }
    }

    async void OnCheckUpdatesClicked(object? sender, EventArgs e) => await CheckForUpdatesAsync();

    async void OnInstallUpdateClicked(object? sender, EventArgs e) => await ConfirmInstallUpdateAsync();

    async Task CheckForUpdatesAsync()
    {
        // Shares the command's CanExecute check so keys cannot start a check the button could not.
        if (Menu.IsOpen || !_viewModel.CheckForUpdatesCommand.CanExecute(null))
            return;

        await _viewModel.CheckForUpdatesCommand.ExecuteAsync(null);

        // An update to install puts the install action in reach at once.
        if (_viewModel.IsUpdateAvailable)
            _selected = Array.IndexOf(_actions, InstallUpdateButton);

        // Renders after the check so the focus ring follows any new selection or change in
        // visibility.
        Render();
    }

    async Task ConfirmInstallUpdateAsync()
    {
        if (Menu.IsOpen || !_viewModel.InstallUpdateCommand.CanExecute(null))
            return;

        // Waits for the user's answer in the on-page menu.
        var confirmed = await Menu.ConfirmAsync(
            $"Update to {_viewModel.AvailableVersion}?",
            "Alratra downloads the new version and restarts. Your games, profile and saved data are kept.",
            "Update and restart");

        // The update only installs once the user confirms.
        if (confirmed && _viewModel.InstallUpdateCommand.CanExecute(null))
            await _viewModel.InstallUpdateCommand.ExecuteAsync(null);

        // Renders whether or not the user confirmed, to reflect the command's new state.
        Render();
    }

    void OnBackTapped(object? sender, EventArgs e) => Leave();

    async void OnDeleteGamesClicked(object? sender, EventArgs e) => await ConfirmDeleteGamesAsync();

    async void OnEraseClicked(object? sender, EventArgs e) => await ConfirmEraseAsync();

    async Task ConfirmDeleteGamesAsync()
    {
        if (Menu.IsOpen || !_viewModel.DeleteAllGamesCommand.CanExecute(null))
            return;

        var confirmed = await Menu.ConfirmAsync(
            "Delete every game?",
            "Every installed game is removed from this device. Your profile, sign-in and saved data are kept; " +
            "installing a game again picks up where you left off.",
            "Delete all games",
            destructive: true);

        // CanExecute is checked again because the command's state can change while the menu waits
        // for an answer.
        if (confirmed && _viewModel.DeleteAllGamesCommand.CanExecute(null))
            await _viewModel.DeleteAllGamesCommand.ExecuteAsync(null);
    }

    async Task ConfirmEraseAsync()
    {
        if (Menu.IsOpen || !_viewModel.DeleteEverythingCommand.CanExecute(null))
            return;

        var confirmed = await Menu.ConfirmAsync(
            "Delete all data and games?",
            "Everything the Hub stored on this device is erased: every game with its saved data, the player profile, " +
            "the marketplace sign-in and the play history. The Hub starts over from setup.",
            "Delete everything",
            destructive: true);

        // Rechecked after the menu closes, as in ConfirmDeleteGamesAsync.
        if (confirmed && _viewModel.DeleteEverythingCommand.CanExecute(null))
            await _viewModel.DeleteEverythingCommand.ExecuteAsync(null);
    }

    /// <summary>The data was erased: the profile is gone, so the player creates a new one.</summary>
    void OnEverythingErased(object? sender, EventArgs e)
    {
        // Unsubscribes first so this page reacts to the erase only once.
        _viewModel.EverythingErased -= OnEverythingErased;

        // The keys are released here because the page is replaced instead of navigated away from.
        LauncherKeys.Detach();

        // With no window the page is not attached, and no replacement happens.
        if (Window is not null)
            Window.Page = _services.GetRequiredService<ProfileSetupPage>();
    }

    /// <summary>Goes back to the Library.</summary>
    async void Leave()
    {
        // A second call while navigation is pending returns at once.
        if (_leaving)
            return;

        _leaving = true;

        try
        {
            // ".." navigates one level back in the Shell.
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception)
        {
            // Clearing the flag on failure lets a later back press try again.
            _leaving = false;
        }
    }
}
