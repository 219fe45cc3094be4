/*
 * Runs the profile sign-up or sign-in page, which can be filled in with a physical keyboard or
 * with an on-screen keyboard overlay that steps through the fields. OnAppearing checks for a
 * keyboard. With one, the entries stay editable and focus moves between them. Without one, the
 * entries are locked and taps, or the first appearance, open overlay prompts whose results are
 * written into the view model. Once the view model raises ProfileCreated, the _created flag stops
 * any further prompts and the window switches to the app shell.
 */
using Alratra.Hub.ViewModels;
using Alratra.Hub.Services.Input;
using Alratra.Hub.Core.Input;
namespace Alratra.Hub.Views;

public partial class ProfileSetupPage : ContentPage
{
    private readonly ProfileSetupViewModel _viewModel;
    private readonly GameInputService _input;
    private bool _hasKeyboard;
    /// <summary>
    /// Set once the profile exists. Guided entry and OpenKeyboardAsync check it so no new prompt
    /// opens after the page is replaced.
    /// </summary>
    private bool _created;
    /// <summary>
    /// Keeps InitializeAsync to the first appearance, so returning to the page does not reload the
    /// view model.
    /// </summary>
    private bool _initialized;

    public ProfileSetupPage(ProfileSetupViewModel viewModel, GameInputService input)
    {
        InitializeComponent();
        BindingContext = _viewModel = viewModel;
        _input = input;
        _viewModel.ProfileCreated += OnProfileCreated;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _hasKeyboard = GameInputService.HasPhysicalKeyboard();
        foreach (var entry in new[] { UserNameEntry, EmailEntry, PasswordEntry, ServerEntry })
        {
            // Without a physical keyboard the entries cannot be edited or hit-tested directly, so
            // taps reach the field tap handlers instead.
            entry.IsReadOnly = !_hasKeyboard;
            entry.InputTransparent = !_hasKeyboard;
        }

        if (!_initialized) { _initialized = true; await _viewModel.InitializeAsync(); }

        // Dispatching lets the page finish appearing before focus or the overlay is requested.
        Dispatcher.Dispatch(() =>
        {
            if (_hasKeyboard) (_viewModel.IsSignUp ? UserNameEntry : EmailEntry).Focus();
            else _ = GuidedEntryAsync();
        });
    }

    protected override void OnDisappearing()
    { KeyboardOverlay.Cancel(); base.OnDisappearing(); }

    protected override bool OnBackButtonPressed()
    { if (KeyboardOverlay.IsOpen && KeyboardOverlay.AllowsCancel) KeyboardOverlay.Cancel(); return true; }

    private void OnUserNameFieldTapped(object? sender, TappedEventArgs e) => OpenKeyboardIfNeeded(Field.UserName);
    private void OnEmailFieldTapped(object? sender, TappedEventArgs e) => OpenKeyboardIfNeeded(Field.Email);
    private void OnPasswordFieldTapped(object? sender, TappedEventArgs e) => OpenKeyboardIfNeeded(Field.Password);
    private void OnServerFieldTapped(object? sender, TappedEventArgs e) => OpenKeyboardIfNeeded(Field.Server);
    private void OnUserNameCompleted(object? sender, EventArgs e) => EmailEntry.Focus();
    private void OnEmailCompleted(object? sender, EventArgs e) => PasswordEntry.Focus();

    private void OpenKeyboardIfNeeded(Field field)
    {
        if (_hasKeyboard) return;
        // The server field is edited alone. The other fields start the guided sequence at the
        // tapped field.
        if (field == Field.Server) _ = OpenKeyboardAsync(field);
        else _ = GuidedEntryAsync(field);
    }

    private async Task GuidedEntryAsync(Field? first = null)
    {
        var fields = _viewModel.IsSignUp
            ? new[] { Field.UserName, Field.Email, Field.Password }
            : new[] { Field.Email, Field.Password };
        // A field missing from the list gives -1, clamped to 0. For example, tapping UserName in
        // sign-in mode starts at Email.
        var start = Math.Max(0, Array.IndexOf(fields, first ?? fields[0]));
        // The starting field always opens, and later ones open only if empty. A cancelled prompt
        // or a created profile ends the loop before submitting. For example, in sign-in with Email
        // filled, tapping Password opens only Password and then submits.
        for (var i = start; i < fields.Length; i++)
            if (i <= start || string.IsNullOrEmpty(ValueOf(fields[i])))
                if (_created || !await OpenKeyboardAsync(fields[i])) return;
        if (_viewModel.SubmitCommand.CanExecute(null)) _viewModel.SubmitCommand.Execute(null);
    }

    private string ValueOf(Field field) => field switch
    {
        Field.UserName => _viewModel.UserName,
        Field.Email => _viewModel.Email,
        Field.Password => _viewModel.Password,
        _ => _viewModel.ServerUrl,
    };

    private async Task<bool> OpenKeyboardAsync(Field field)
    {
        // Refuses a second overlay while one is open, and reports false so guided entry stops.
        if (KeyboardOverlay.IsOpen || _created) return false;
        var request = field switch
        {
            Field.UserName => new TextInputRequest("Gamer tag", _viewModel.UserName, "Gamer tag", Alratra.Contracts.Api.UserNameRules.MaxLength, TextInputMode.Name),
            Field.Email => new TextInputRequest(_viewModel.IdentifierPlaceholder, _viewModel.Email, _viewModel.IdentifierPlaceholder, 128, TextInputMode.Text),
            Field.Password => new TextInputRequest("Password", _viewModel.Password, "Password", 128, TextInputMode.Text),
            _ => new TextInputRequest("Marketplace server", _viewModel.ServerUrl, "http://", 256, TextInputMode.Text),
        };
        // The email and password format checks apply only in sign-up. In sign-in, both fields and
        // the server only need non-blank text.
        Func<string, string?> validate = field switch
        {
            Field.UserName => Alratra.Contracts.Api.UserNameRules.GetError,
            Field.Email when _viewModel.IsSignUp => text => text.Contains('@') ? null : "Enter a valid email address.",
            Field.Password when _viewModel.IsSignUp => text => text.Length >= 6 ? null : "Use at least 6 characters.",
            _ => text => text.Trim().Length > 0 ? null : "Enter a value.",
        };
        // Only the gamer tag is pushed to the view model on each change.
        Action<string>? onChanged = field == Field.UserName ? value => _viewModel.UserName = value : null;
        var result = await KeyboardOverlay.ShowAsync(_input, request, true,
            onChanged, validate,
            null, field == Field.Password);
        // Null means the overlay closed without a result, and the field keeps its old value.
        if (result is null) return false;
        switch (field)
        {
            case Field.UserName: _viewModel.UserName = result; break;
            case Field.Email: _viewModel.Email = result; break;
            case Field.Password: _viewModel.Password = result; break;
            default: _viewModel.ServerUrl = result; break;
        }
        return true;
    }

    private void OnProfileCreated(object? sender, EventArgs e)
    {
        _created = true;
        // Unsubscribing keeps the handler from running again for this page.
        _viewModel.ProfileCreated -= OnProfileCreated;
        // Closes any open prompt so its pending task ends before the window page is replaced.
        KeyboardOverlay.Cancel();
        PasswordEntry.Unfocus();
        if (Window is not null)
            Window.Page = new AppShell();
    }

    private enum Field { UserName, Email, Password, Server }
}
