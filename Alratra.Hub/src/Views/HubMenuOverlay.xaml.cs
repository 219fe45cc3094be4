using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Color = Microsoft.Maui.Graphics.Color;

namespace Alratra.Hub.Views;

/// <summary>
/// The shell's modal: a centered dialog over a click-outside scrim. Confirmations and
/// messages go through <see cref="ShowAsync"/>.
///
/// Options are buttons you arrow (or tap) between, and the focused one carries the
/// accent outline.
/// </summary>
public partial class HubMenuOverlay : ContentView
{
    private static readonly Color Accent = Color.FromArgb("#38C9F2");
    private static readonly Color AccentTint = Color.FromArgb("#3838C9F2");
    private static readonly Color Danger = Color.FromArgb("#FF4D6D");
    private static readonly Color DangerTint = Color.FromArgb("#38FF4D6D");
    private static readonly Color Glass = Color.FromArgb("#0FFFFFFF");
    private static readonly Color GlassStroke = Color.FromArgb("#33FFFFFF");

    private TaskCompletionSource<int?>? _completion;
    private readonly List<(HubMenuItem Data, Button View)> _items = new();
    private int _selected;

    public HubMenuOverlay()
    {
        InitializeComponent();
    }

    /// <summary>True while a dialog is on screen.</summary>
    public bool IsOpen => _completion is not null;

    /// <summary>
    /// Presents a dialog and waits for a pick. The index is into <paramref name="items"/>;
    /// null means the user cancelled.
    /// </summary>
    public Task<int?> ShowAsync(string title, string? subtitle, IReadOnlyList<HubMenuItem> items, int selected = 0)
    {
        if (items.Count == 0)
        {
            throw new ArgumentException("A menu needs at least one item.", nameof(items));
        }

        // Completing the previous dialog with null first means its awaiting caller sees a cancel
        // rather than hanging, and it keeps the rule that only one completion source is live at a
        // time.
        Complete(null); // a dialog asked while one was open simply supersedes it

        TitleLabel.Text = title;
        SubtitleLabel.Text = subtitle;
        SubtitleScroller.IsVisible = !string.IsNullOrWhiteSpace(subtitle);
        SubtitleScroller.ScrollToAsync(0, 0, false);

        _items.Clear();
        Items.Children.Clear();
        var style = (Style)Resources["MenuItem"];
        for (var i = 0; i < items.Count; i++)
        {
            // The loop variable is copied so each click handler captures its own index.
            var index = i;
            var button = new Button { Style = style, Text = items[i].Label, IsEnabled = items[i].IsEnabled };
            button.SetValue(SemanticProperties.DescriptionProperty, items[i].Label);
            button.Clicked += (_, _) => OnItemClicked(index);
            _items.Add((items[i], button));
            Items.Children.Add(button);
        }

        // The requested index is clamped into range and then moved to the nearest enabled option,
        // forward first and then backward. If every option is disabled, FirstEnabled falls back to
        // 0, and Choose then refuses to complete.
        _selected = FirstEnabled(Math.Clamp(selected, 0, items.Count - 1));
        _completion = new TaskCompletionSource<int?>();

        // FitMessage also runs on every allocation; sizing the message here as well
        // means the pane is the right height the moment it becomes visible.
        FitMessage(Height);

        IsVisible = true;
        Render();
        PopIn();
        return _completion.Task;
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        FitMessage(height);
    }

    /// <summary>
    /// The pane owns its height: the message scrolls inside whatever room the sheet has
    /// left after the chrome and a full-size button list.
    /// </summary>
    private void FitMessage(double height)
    {
        // Before layout the height is zero or negative; sizing against it would produce negative
        // maximums, so the pass is skipped until a real allocation arrives.
        if (height <= 0)
        {
            return;
        }

        const double chrome = 223;                              // margins, title, separators, detail, gaps
        const double itemHeight = 38 + 12 + 14;                 // minimum height, vertical padding, spacing
        Card.MaximumHeightRequest = height - 16;
        // With three options the list takes 3 × 64 = 192, so a 700-high sheet leaves 700 − 223 −
        // 192 = 285 for the message. The floor of 60 keeps some message visible when there are
        // many options.
        SubtitleScroller.MaximumHeightRequest = Math.Max(60, height - chrome - _items.Count * itemHeight);
    }

    /// <summary>Asks a yes/no question; the safe answer presets, so a stray Enter is no.</summary>
    public async Task<bool> ConfirmAsync(string title, string message, string confirmLabel, bool destructive = false)
    {
        // Preselecting index 1 focuses Cancel, so Enter without moving declines.
        var answer = await ShowAsync(
            title,
            message,
            new[] { new HubMenuItem(confirmLabel, null, destructive, true), new HubMenuItem("Cancel", null, false, true) },
            selected: 1);
        // Only an explicit pick of the confirm option counts as yes; Cancel and any dismissal
        // (null) count as no.
        return answer == 0;
    }

    /// <summary>Presents a message, not a question: dismissing it either way is the same answer.</summary>
    public Task ShowMessageAsync(string title, string message)
        => ShowAsync(title, message, new[] { new HubMenuItem("Close", null, false, true) });

    /// <summary>Moves the focus between enabled options; does not wrap.</summary>
    public void Move(int delta)
    {
        if (!IsOpen)
        {
            return;
        }

        // The loop walks in the direction of delta and stops at either end, so there is no
        // wrap-around. If no enabled option lies that way, the focus stays put. A delta of 0 would
        // loop forever on a disabled current item, so callers pass nonzero steps.
        for (var i = _selected + delta; i >= 0 && i < _items.Count; i += delta)
        {
            if (_items[i].Data.IsEnabled)
            {
                _selected = i;
                Render();
                return;
            }
        }
    }

    /// <summary>Presses the focused option.</summary>
    public void Choose()
    {
        if (IsOpen && _items[_selected].Data.IsEnabled)
        {
            Complete(_selected);
        }
    }

    /// <summary>Dismisses as a cancel: Escape, and the scrim outside the card.</summary>
    public void Cancel() => Complete(null);

    private void OnItemClicked(int index)
    {
        // Clicks can arrive after the dialog has closed or been superseded, so stale or disabled
        // presses are ignored.
        if (!IsOpen || !_items[index].Data.IsEnabled)
        {
            return;
        }

        _selected = index;
        Render();
        Complete(index);
    }

    private void OnScrimTapped(object? sender, TappedEventArgs _) => Cancel();

    private int FirstEnabled(int from)
    {
        for (var i = from; i < _items.Count; i++)
        {
            if (_items[i].Data.IsEnabled)
            {
                return i;
            }
        }
        for (var i = from - 1; i >= 0; i--)
        {
            if (_items[i].Data.IsEnabled)
            {
                return i;
            }
        }
        return 0;
    }

    private void Complete(int? result)
    {
        var completion = _completion;
        if (completion is null)
        {
            return;
        }

        // The field is cleared before the result is set. TrySetResult may run continuations
        // inline, and a continuation that opens another dialog must find IsOpen false and must not
        // see its new source cleared afterwards.
        _completion = null;
        IsVisible = false;
        completion.TrySetResult(result);
    }

    /// <summary>
    /// The focused option carries the accent (or the danger colour, for a destructive
    /// one), the rest stay dark. Focus is restated on every render.
    /// </summary>
    private void Render()
    {
        for (var i = 0; i < _items.Count; i++)
        {
            var (data, button) = _items[i];
            var focused = i == _selected;

            button.BackgroundColor = focused
                ? (data.IsDestructive ? DangerTint : AccentTint)
                : Glass;

            button.BorderColor = focused
                ? (data.IsDestructive ? Danger : Accent)
                : (data.IsDestructive ? Color.FromArgb("#59FF4D6D") : GlassStroke);

            button.TextColor = focused
                ? Colors.White
                : (data.IsDestructive ? Danger : Color.FromArgb("#BCD0EA"));
        }

        DetailLabel.Text = _items[_selected].Data.Detail ?? string.Empty;
        // Keyboard focus follows the highlighted option so the platform focus and the accent
        // outline stay on the same button.
        _items[_selected].View.Focus();
    }

    /// <summary>
    /// The dialog's pop-in: a fade of the overlay with a scale and slide of the card.
    /// </summary>
    private void PopIn()
    {
        // Running animations are cancelled first so a dialog opened mid pop-in restarts from the
        // hidden state instead of fighting the old tweens.
        this.CancelAnimations();
        Card.CancelAnimations();

        Opacity = 0;
        Card.Scale = 0.94;
        Card.TranslationY = 18;

        // The animations are started and not awaited so ShowAsync can return its task immediately.
        this.FadeToAsync(1, 180, Easing.CubicOut);
        Card.ScaleToAsync(1, 260, Easing.CubicOut);
        Card.TranslateToAsync(0, 0, 260, Easing.CubicOut);
    }
}
