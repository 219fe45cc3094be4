/*
 * Up and Down keys move a highlight across three buttons, Activate triggers the highlighted one,
 * and Back leaves the page. The key handler is attached when the page appears and detached when it
 * disappears. Render repaints the focus rings from _selected, and every exit goes through Leave,
 * whose flag blocks a second navigation while one is pending.
 */
using Alratra.Hub.Services;
using Alratra.Hub.ViewModels;

namespace Alratra.Hub.Views;

public partial class AccountPage : ContentPage
{
    public const string Route = "account";

    private readonly AccountViewModel _viewModel;
    private readonly Button[] _actions;
    private int _selected;
    /// <summary>
    /// Reset each time the page appears, so a page that is returned to can leave again.
    /// </summary>
    private bool _leaving;

    public AccountPage(AccountViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
        _actions = [SignInButton, WebButton, LibraryButton];
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _leaving = false;
        LauncherKeys.Attach(OnLauncherKey);
        // Drawn before the await so the highlight shows while the refresh runs.
        Render();
        await _viewModel.RefreshAsync();
    }

    protected override void OnDisappearing()
    {
        LauncherKeys.Detach();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        Leave();
        return true;
    }

    private bool OnLauncherKey(LauncherKey key)
    {
        switch (key)
        {
            case LauncherKey.Up: Move(-1); return true;
            case LauncherKey.Down: Move(1); return true;
            case LauncherKey.Activate:
            {
                var action = _actions[_selected];
                // The library button never runs its command; it navigates back, like Back does.
                if (action == LibraryButton)
                    Leave();
                else if (action.IsEnabled && (action.Command?.CanExecute(null) ?? false))
                    action.Command.Execute(null);
                return true;
            }
            case LauncherKey.Back:
                Leave();
                return true;
            default: return false;
        }
    }

    private void Move(int delta)
    {
        // Clamped, not wrapped: with _selected at 2 and delta 1, next stays 2 and nothing is
        // redrawn.
        var next = Math.Clamp(_selected + delta, 0, _actions.Length - 1);
        if (next == _selected) return;
        _selected = next;
        Render();
    }

    private void Render()
    {
        for (var i = 0; i < _actions.Length; i++)
            FocusRing.Apply(_actions[i], i == _selected);

        // BackButton is reachable only by tapping, so it is never highlighted.
        FocusRing.Apply(BackButton, false);
    }

    private void OnBackTapped(object? sender, EventArgs e) => Leave();

    private async void Leave()
    {
        if (_leaving) return;
        _leaving = true;

        try { await Shell.Current.GoToAsync(".."); }
        catch { _leaving = false; }
    }
}
