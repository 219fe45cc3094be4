using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Alratra.Hub.Views;

/// <summary>
/// The pause screen drawn over a running game: the game's name, its choices, and a line
/// describing the selected one so returning to the library is never a surprise.
/// </summary>
public partial class PauseMenuOverlay : ContentView
{
    /// <summary>
    /// Raised with the row as a PauseMenuItem, cast straight from its index, so the enum order must
    /// match the order of _items.
    /// </summary>
    public event EventHandler<PauseMenuItem>? Chosen;

    /// <summary>
    /// The highlight of the selected row.
    /// </summary>
    private static readonly Color Accent = Color.FromArgb("#38C9F2");
    /// <summary>
    /// The same cyan as Accent with a leading alpha byte, so the selected row gets a translucent
    /// fill under a solid border.
    /// </summary>
    private static readonly Color AccentTint = Color.FromArgb("#3838C9F2");

    private readonly Button[] _items;

    /// <summary>
    /// Which row a controller would act on if A is pressed right now.
    /// </summary>
    private int _selected;

    public PauseMenuOverlay()
    {
        InitializeComponent();

        // Index order is the contract: Resume, Reassign, Reload, Exit must equal the PauseMenuItem
        // values, or Choose and the detail text name the wrong row.
        _items = [ResumeButton, ReassignButton, ReloadButton, ExitButton];
    }

    /// <param name="selected">
    /// Where the highlight lands when this opens; Resume when that row can't be selected.
    /// </param>
    public void Show(string gameName, bool canReassign, bool canReload = false,
        PauseMenuItem selected = PauseMenuItem.Resume)
    {
        GameLabel.Text = gameName;
        ReassignButton.IsEnabled = canReassign;
        ReloadButton.IsVisible = canReload;

        // Resume is the fallback because it is never disabled or hidden here, so the highlight
        // always lands on a selectable row.
        _selected = CanSelect(_items[(int)selected]) ? (int)selected : (int)PauseMenuItem.Resume;

        // Undo an earlier Conceal.
        Conceal(false);

        IsVisible = true;
        Render();
    }

    public void Hide() => IsVisible = false;

    /// <summary>
    /// Steps out of the way without going away: the overlay turns transparent and lets
    /// input through, while IsVisible stays as it is.
    /// </summary>
    public void Conceal(bool concealed)
    {
        Opacity = concealed ? 0 : 1;
        InputTransparent = concealed;
    }

    /// <summary>
    /// Slides the highlight down (+1) or up (-1), over rows that are disabled or hidden,
    /// and refuses to wrap.
    /// </summary>
    public void Move(int delta)
    {
        // Stops at either end instead of wrapping; if every row past the highlight is
        // unselectable, the highlight stays where it was.
        for (var i = _selected + delta; i >= 0 && i < _items.Length; i += delta)
        {
            if (!CanSelect(_items[i]))
            {
                continue;
            }

            _selected = i;
            Render();
            return;
        }
    }

    public void Choose() => Chosen?.Invoke(this, (PauseMenuItem)_selected);

    private static bool CanSelect(Button item) => item.IsEnabled && item.IsVisible;

    private void OnItemClicked(object? sender, EventArgs e)
    {
        // Null or foreign senders give -1 and are ignored below.
        var index = Array.IndexOf(_items, sender);

        // A click that arrives after the overlay has been hidden chooses nothing.
        if (index < 0 || !IsVisible)
        {
            return;
        }

        // Move the highlight first so the line of text under the buttons reads back what
        // is about to happen.
        _selected = index;
        Render();
        Choose();
    }

    private void Render()
    {
        for (var i = 0; i < _items.Length; i++)
        {
            var selected = i == _selected;
            var item = _items[i];

            item.BackgroundColor = selected ? AccentTint : Color.FromArgb("#0FFFFFFF");
            item.BorderColor = selected ? Accent : Color.FromArgb("#33FFFFFF");
            item.TextColor = selected ? Colors.White : Color.FromArgb("#BCD0EA");
        }

        // Anything other than the three named rows, which here means Resume, falls to the default
        // text.
        DetailLabel.Text = (PauseMenuItem)_selected switch
        {
            PauseMenuItem.ReassignControllers => "Every player presses A again on the controller they want to use",
            PauseMenuItem.ReloadGame => "Load the game again from your folder, with the files as they are now",
            PauseMenuItem.ExitGame => "Back to the library. Progress the game hasn't saved is lost",
            _ => "Back to the game",
        };

        // The visuals above already make the current row obvious; this also gives the
        // selected button the native focused state.
        _items[_selected].Focus();
    }
}
