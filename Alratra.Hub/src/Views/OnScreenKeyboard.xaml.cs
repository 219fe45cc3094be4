/*
 * Shows a modal on-screen keyboard that takes input from a gamepad, a physical keyboard or taps,
 * and returns the entered text through a task (null on cancel). ShowAsync sets up an
 * OnScreenKeyboardModel, subscribes to the GameInputService events and hands back a
 * TaskCompletionSource task. Every way of closing goes through Complete, which undoes that setup
 * and then sets the result. Edits go through Apply, which mutates the model, reports changed text
 * and re-renders. The D-pad, left stick and B button share one auto-repeat timer keyed by a source
 * string, so releasing one input stops only its own repeat.
 */
using System.Runtime.CompilerServices;

using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

using Alratra.Hub.Core.Input;
using Alratra.Hub.Services.Input;

namespace Alratra.Hub.Views;

[XamlCompilation(XamlCompilationOptions.Skip)]
public partial class OnScreenKeyboard
    : ContentView
{
    /// <summary>
    /// The first repeat waits RepeatDelay; the Tick handler then switches the timer to
    /// RepeatInterval for later repeats.
    /// </summary>
    private static readonly TimeSpan RepeatDelay = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(110);
    private static readonly Color Accent = Color.FromArgb("#38C9F2");
    private static readonly Color AccentTint = Color.FromArgb("#3838C9F2");

    private const double MaxPanelWidth = 760;
    private const double KeyGap = 6;
    private const int KeyRowCount = 5;

    /// <summary>
    /// These two thresholds give the stick hysteresis: a direction engages past 0.6 and clears only
    /// below 0.3, and between them the previous direction is kept. For example, 0.45 after 0.7
    /// still counts as 1.
    /// </summary>
    private const float StickPress = 0.6f;
    private const float StickRelease = 0.3f;

    /// <summary>
    /// Pairs each model key with its button. BuildKeys refills it, and Render and ApplyKeySizes
    /// walk it.
    /// </summary>
    private readonly List<(KeyboardKey Key, Button Button)> _keys = [];
    /// <summary>
    /// Holds the last quantized stick direction per device id, used to act only on changes.
    /// Complete clears it.
    /// </summary>
    private readonly Dictionary<string, (int Dx, int Dy)> _sticks = [];

    private OnScreenKeyboardModel? _model;
    /// <summary>
    /// The layout the current buttons were built from. ShowAsync resets it to null so a new session
    /// always rebuilds.
    /// </summary>
    private KeyboardLayout? _builtLayout;

    private GameInputService? _input;
    private IDisposable? _inputScope;

    /// <summary>
    /// Non-null exactly while the keyboard is open, which is what IsOpen reports.
    /// </summary>
    private TaskCompletionSource<string?>? _completion;
    private CancellationTokenRegistration _cancelRegistration;
    private Action<string>? _changed;
    private Func<string, string?>? _validate;
    private bool _allowCancel;
    private bool _secret;

    private IDispatcherTimer? _caretTimer;

    private IDispatcherTimer? _repeat;
    private string? _repeatSource;
    private Action? _repeatAction;

    /// <summary>
    /// These are default sizes that stay in use until OnSizeAllocated computes real ones.
    /// </summary>
    private double _unit = 56;
    private double _maxKeyHeight = 54;

    public OnScreenKeyboard()
    {
        InitializeComponent();
    }

    public bool IsOpen
        => _completion is not null;

    public bool AllowsCancel
        => _allowCancel;

    public Task<string?> ShowAsync(
        GameInputService input,
        TextInputRequest request,
        bool allowCancel = true,
        Action<string>? changed = null,
        Func<string, string?>? validate = null,
        string? message = null,
        bool secret = false,
        CancellationToken ct = default)
    {
        // Only one session may run at a time, because all session state lives in fields.
        if (IsOpen)
            throw new InvalidOperationException("The keyboard is already open.");

        _model = new OnScreenKeyboardModel(request);
        _allowCancel = allowCancel;
        _secret = secret;
        _changed = changed;
        _validate = validate;
        _completion = new TaskCompletionSource<string?>();

        _input = input;

        // If input is already being captured, only game input is held instead of starting a second
        // capture. Either scope is disposed in Complete.
        _inputScope = input.IsCapturing
                    ? input.HoldGameInput()
                    : input.Capture(consumeKeyboard: true);

        _input.ButtonChanged += OnButtonChanged;
        _input.AxesChanged += OnAxesChanged;
        _input.KeyChanged += OnKeyChanged;

        TitleLabel.Text = string.IsNullOrWhiteSpace(_model.Request.Title)
                        ? "Enter text"
                        : _model.Request.Title;

        PlaceholderLabel.Text = _model.Request.Placeholder;
        CloseButton.IsVisible = allowCancel;
        HintLabel.IsVisible = input.GamepadCount > 0;

        ShowMessage(message);

        // Clearing this forces Render to build buttons from the new model.
        _builtLayout = null;
        IsVisible = true;

        Render();
        StartCaret();

        // Captured locally so a late cancellation completes only this session and not a later one.
        // The callback is dispatched to the UI thread because the token may fire on any thread.
        var completion = _completion;

        if (ct.CanBeCanceled)
        {
            _cancelRegistration = ct.Register(
                () => Dispatcher.Dispatch(() =>
                {
                    if (ReferenceEquals(_completion, completion))
                        Complete(null);
                }));
        }

        return completion.Task;
    }

    public void Cancel()
        => Complete(null);

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        if (width <= 0)
            return;

        // With width 1000 the panel is 760, and the space left for keys is 760 - 44 - 54 = 662,
        // divided by the column count and clamped to 26..64.
        var panelWidth = Math.Min(MaxPanelWidth, width - 24);
        Panel.WidthRequest = panelWidth;

        var unit = Math.Clamp(
            (panelWidth - 44 - 9 * KeyGap) / OnScreenKeyboardModel.Columns,
            26,
            64);

        TextLabel.MaximumWidthRequest = panelWidth - 140;

        // With height 600 this gives (600 - 230) / 5 - 6 = 68, and it never goes below 28.
        var maxKeyHeight = Math.Max(
            28,
            (height - 230) / KeyRowCount - KeyGap);

        // Changes under half a unit are ignored, so key sizes are reapplied only when the size
        // really changes.
        if (Math.Abs(unit - _unit) < 0.5 &&
            Math.Abs(maxKeyHeight - _maxKeyHeight) < 0.5)
        {
            return;
        }

        _unit = unit;
        _maxKeyHeight = maxKeyHeight;

        ApplyKeySizes();
    }

    private void Render()
    {
        if (_model is null)
            return;

        // The layout is compared by reference, so buttons are rebuilt only when the model switches
        // to a different layout.
        if (_builtLayout != _model.Layout)
            BuildKeys();

        var selected = _model.Selected;

        foreach (var (key, button) in _keys)
        {
            var highlighted = ReferenceEquals(key, selected);

            var toggled =
                key.Kind == KeyboardKeyKind.Shift &&
                _model.Shift != ShiftState.Off;

            button.Text = _model.LabelOf(key);
            button.IsEnabled = _model.IsEnabled(key);

            button.BackgroundColor =
                highlighted ? AccentTint :
                key.Kind == KeyboardKeyKind.Done ? Color.FromArgb("#40FFFFFF") :
                Color.FromArgb("#0FFFFFFF");

            button.BorderColor =
                highlighted || toggled ? Accent :
                Color.FromArgb("#33FFFFFF");

            button.TextColor =
                highlighted ? Colors.White :
                toggled ? Accent :
                Color.FromArgb("#BCD0EA");
        }

        // In secret mode one bullet is shown per UTF-16 unit of the text.
        TextLabel.Text = _secret
                       ? new string('•', _model.Text.Length)
                       : _model.Text;

        PlaceholderLabel.IsVisible = _model.Text.Length == 0;
        CountLabel.Text = $"{_model.Text.Length}/{_model.Request.MaxLength}";

        HintLabel.Text = Hint();

        // If nothing is selected, FirstOrDefault yields a default tuple with a null Button, and
        // the ?. then skips the focus call.
        _keys.FirstOrDefault(k => ReferenceEquals(k.Key, selected))
             .Button?.Focus();
    }

    private string Hint()
    {
        // This mirrors Back: with empty text B closes only when cancelling is allowed and is
        // otherwise left out of the hint.
        var delete = _model!.Text.Length == 0
                   ? _allowCancel ? "B  Close" : null
                   : "B  Delete";

        // Parts that don't apply to the current mode are null and are filtered out before joining.
        return string.Join("     ", new string?[]
               {
                   "A  Type", delete,
                   _model.Request.Mode == TextInputMode.Text ? "X  Space" : null,
                   _model.Request.Mode != TextInputMode.Number ? "Y  Shift" : null,
                   _model.Request.Mode == TextInputMode.Text ? "LB  Symbols" : null,
                   "Start  Done"
               }
               .Where(part => part is not null)!);
    }

    private void BuildKeys()
    {
        _keys.Clear();
        KeyRows.Children.Clear();

        foreach (var row in _model!.Rows)
        {
            var rowLayout = new HorizontalStackLayout
            {
                Spacing = KeyGap,
                HorizontalOptions = LayoutOptions.Center,
            };

            foreach (var key in row)
            {
                var button = new Button
                {
                    Style = (Style)Resources["KeyButton"],
                };

                SemanticProperties.SetDescription(
                    button,
                    key.Kind == KeyboardKeyKind.Character
                        ? key.Label
                        : key.Kind.ToString());

                // Each handler captures its own loop key, so a click selects and presses that key.
                button.Clicked += (_, _) => OnKeyClicked(key);

                _keys.Add((key, button));
                rowLayout.Children.Add(button);
            }

            KeyRows.Children.Add(rowLayout);
        }

        // Recording the layout stops Render from rebuilding again until the layout changes.
        _builtLayout = _model.Layout;

        ApplyKeySizes();
    }

    private void ApplyKeySizes()
    {
        // With unit 56 this gives 48.16, which is within 34..54 and then capped by _maxKeyHeight.
        var height = Math.Min(Math.Clamp(_unit * 0.86, 34, 54), _maxKeyHeight);

        foreach (var (key, button) in _keys)
        {
            // A key spans its width in units plus the gaps it covers. For example, width 2 at unit
            // 56 gives 112 + 6 = 118.
            button.WidthRequest = _unit * key.Width + KeyGap * (key.Width - 1);
            button.HeightRequest = height;

            button.FontSize = key.Kind == KeyboardKeyKind.Character
                            ? Math.Clamp(_unit * 0.36, 14, 20)
                            : Math.Clamp(_unit * 0.27, 12, 15);
        }
    }

    private void ShowMessage(string? message)
    {
        MessageLabel.Text = message;
        MessageLabel.IsVisible = !string.IsNullOrEmpty(message);
    }

    private void StartCaret()
    {
        Caret.Opacity = 1;

        // The timer is created once and reused across sessions; Complete only stops it.
        if (_caretTimer is null)
        {
            _caretTimer = Dispatcher.CreateTimer();
            _caretTimer.Interval = TimeSpan.FromMilliseconds(530);

            _caretTimer.Tick += (_, _)
                => Caret.Opacity = Caret.Opacity > 0 ? 0 : 1;
        }

        _caretTimer.Start();
    }

    private void Apply(Action<OnScreenKeyboardModel> edit)
    {
        if (_model is null)
            return;

        // The text is compared before and after the edit, so the message, caret reset and changed
        // callback happen only on a real change.
        var before = _model.Text;

        edit(_model);

        if (_model.Text != before)
        {
            ShowMessage(null);
            Caret.Opacity = 1;
            _changed?.Invoke(_model.Text);
        }

        Render();
    }

    private void PressSelected()
    {
        if (_model is null)
            return;

        // The lambda assigns the press result to this local, so Submit runs after Apply has
        // already re-rendered.
        var action = KeyboardAction.None;

        Apply(model => action = model.Press());

        if (action == KeyboardAction.Submit)
            Submit();
    }

    private void Submit()
    {
        if (_model is null)
            return;

        // The validator returns an error message or null. An error keeps the keyboard open and
        // shows the message.
        var error = _validate?.Invoke(_model.Text);

        if (error is not null)
        {
            ShowMessage(error);
            return;
        }

        Complete(_model.Text);
    }

    private void Backspace()
        => Apply(model => model.Backspace());

    private void Back(string source)
    {
        // With empty text, B closes the keyboard if cancelling is allowed and otherwise does
        // nothing. With text it deletes, with auto-repeat.
        if (_model?.Text.Length == 0)
        {
            if (_allowCancel)
                Complete(null);

            return;
        }

        StartRepeat(source, Backspace);
    }

    private void Complete(string? text)
    {
        // _completion is cleared before any teardown, so repeated or nested calls return early and
        // never set the result twice.
        var completion = _completion;

        if (completion is null)
            return;

        _completion = null;

        if (_input is not null)
        {
            _input.ButtonChanged -= OnButtonChanged;
            _input.AxesChanged -= OnAxesChanged;
            _input.KeyChanged -= OnKeyChanged;
        }

        _input = null;

        _inputScope?.Dispose();
        _inputScope = null;
        _cancelRegistration.Dispose();
        _cancelRegistration = default;

        StopRepeat(null);

        _sticks.Clear();

        _caretTimer?.Stop();

        _changed = null;
        _validate = null;
        IsVisible = false;

        // The result is set last, so continuations see a fully closed keyboard and may reopen it
        // at once.
        completion.SetResult(text);
    }

    private void OnKeyClicked(KeyboardKey key)
    {
        if (_model is null || !IsOpen)
            return;

        // A false result from Select means the key can't be chosen, so the click is ignored.
        if (!_model.Select(key))
            return;

        PressSelected();
    }

    private void OnCloseClicked(object? sender, EventArgs e)
    {
        if (_allowCancel)
            Complete(null);
    }

    private void OnButtonChanged(object? sender, GamepadButtonEventArgs e)
    {
        // Only press and release transitions matter here; other button updates are skipped.
        if (!e.Change.PressedChanged || _model is null)
            return;

        // The gamepad hint appears as soon as a gamepad is used, even if none was counted at open.
        HintLabel.IsVisible = true;

        // The source combines device and button, so releasing one button stops only the repeat it
        // started.
        var source = $"{e.Device.Id}:{e.Change.Button}";

        if (!e.Change.IsPressed)
        {
            StopRepeat(source);
            return;
        }

        switch (e.Change.Button)
        {
            case GamepadButton.DPadUp:
                StartRepeat(source, () => Move(0, -1));
                break;

            case GamepadButton.DPadDown:
                StartRepeat(source, () => Move(0, 1));
                break;

            case GamepadButton.DPadLeft:
                StartRepeat(source, () => Move(-1, 0));
                break;

            case GamepadButton.DPadRight:
                StartRepeat(source, () => Move(1, 0));
                break;

            case GamepadButton.A:
                PressSelected();
                break;

            case GamepadButton.B:
                Back(source);
                break;

            case GamepadButton.X:
                Apply(model => model.Type(' '));
                break;

            case GamepadButton.Y:
                Apply(model => model.ToggleShift());
                break;

            case GamepadButton.LB:
                Apply(model => model.ToggleLayout());
                break;

            case GamepadButton.Start:
                Submit();
                break;
        }
    }

    private void OnAxesChanged(object? sender, GamepadAxesEventArgs e)
    {
        int Direction(float value, int previous)
            => value <= -StickPress ? -1
             : value >= StickPress ? 1
             : MathF.Abs(value) < StickRelease ? 0
             : previous;

        var x = e.State.Axis(GamepadAxis.LeftX);
        var y = e.State.Axis(GamepadAxis.LeftY);

        var previous = _sticks.GetValueOrDefault(e.Device.Id);

        var dx = Direction(x, previous.Dx);
        var dy = Direction(y, previous.Dy);

        // A diagonal is reduced to the stronger axis, and a tie goes to horizontal.
        if (dx != 0 && dy != 0)
        {
            if (MathF.Abs(x) >= MathF.Abs(y))
                dy = 0;
            else
                dx = 0;
        }

        // Only direction changes act here; a held stick repeats through the timer.
        if ((dx, dy) == previous)
            return;

        _sticks[e.Device.Id] = (dx, dy);

        var source = $"stick:{e.Device.Id}";

        if (dx == 0 && dy == 0)
        {
            StopRepeat(source);
            return;
        }

        StartRepeat(source, () => Move(dx, dy));
    }

    private void OnKeyChanged(object? sender, KeyInput e)
    {
        if (!e.IsDown || _model is null)
            return;

        switch (e.Code)
        {
            case "ArrowUp":
                Move(0, -1);
                return;

            case "ArrowDown":
                Move(0, 1);
                return;

            case "ArrowLeft":
                Move(-1, 0);
                return;

            case "ArrowRight":
                Move(1, 0);
                return;

            // Enter and Escape ignore key auto-repeat, while arrows and Backspace follow it.
            case "Enter" or "NumpadEnter":
                if (!e.IsRepeat)
                    Submit();
                return;

            case "Escape":
                if (!e.IsRepeat && _allowCancel)
                    Complete(null);
                return;

            case "Backspace":
                Backspace();
                return;
        }

        // Accepts one character, or a surrogate pair that forms one code point, as long as
        // Control, Alt or Meta is not held. Both units are typed in one Apply, so changed fires
        // once.
        if (e.Key.Length is 1 or 2 &&
            !e.Modifiers.HasFlag(KeyModifiers.Control) &&
            !e.Modifiers.HasFlag(KeyModifiers.Alt) &&
            !e.Modifiers.HasFlag(KeyModifiers.Meta) &&
            (e.Key.Length == 1 || char.IsSurrogatePair(e.Key, 0)))
        {
            Apply(model =>
            {
                foreach (var ch in e.Key)
                    model.Type(ch);
            });
        }
    }

    private void Move(int dx, int dy)
        => Apply(model => model.Move(dx, dy));

    private void StartRepeat(string source, Action action)
    {
        // The action runs at once; the timer only supplies the repeats.
        action();

        _repeatSource = source;
        _repeatAction = action;

        if (_repeat is null)
        {
            _repeat = Dispatcher.CreateTimer();

            // The first tick switches to the shorter interval, and each StartRepeat resets it to
            // RepeatDelay. Only the latest source repeats.
            _repeat.Tick += (_, _) =>
            {
                _repeat.Interval = RepeatInterval;
                _repeatAction?.Invoke();
            };
        }

        _repeat.Stop();
        _repeat.Interval = RepeatDelay;
        _repeat.Start();
    }

    private void StopRepeat(string? source)
    {
        // A null source stops whatever is repeating; otherwise only the matching source can stop
        // it.
        if (source is not null && source != _repeatSource)
            return;

        _repeatSource = null;
        _repeatAction = null;
        _repeat?.Stop();
    }
}
