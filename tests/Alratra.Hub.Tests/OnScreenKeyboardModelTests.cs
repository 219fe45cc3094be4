/*
 * Tests of OnScreenKeyboardModel, built from a TextInputRequest. The model tracks the text, the
 * shift state, the layout and a selected key by row and column. Each test drives it through Move,
 * Select, Press, Type, ToggleShift, ToggleLayout or Backspace and checks the resulting state. The
 * input mode decides which rows and keys can be reached and which characters are accepted. Row and
 * column indices refer to the layout as these tests see it: row 1 starts with 'q', row 3 with
 * Shift, and row 4 holds "&123", Space and Done.
 */
using Alratra.Hub.Core.Input;

namespace Alratra.Hub.Tests;

public class OnScreenKeyboardModelTests
{
    /// <summary>
    /// Defaults give an empty Text-mode box of at most 64 characters; the third request argument is
    /// always "".
    /// </summary>
    private static OnScreenKeyboardModel Pad(string text = "", TextInputMode mode = TextInputMode.Text, int max = 64) =>
        new(new TextInputRequest("Title", text, "", max, mode));

    /// <summary>
    /// Finds the first key with this label across all rows and asserts that the model accepted the
    /// selection.
    /// </summary>
    private static void SelectLabel(OnScreenKeyboardModel pad, string label) =>
        Assert.True(pad.Select(pad.Rows.SelectMany(r => r).First(k => k.Label == label)));

    /// <summary>
    /// Empty Text and Name boxes open with a one-letter shift on 'q'; a box with text opens
    /// unshifted; Number mode opens on row 0 at "1". Every case starts on the letters layout.
    /// </summary>
    [Theory]
    [InlineData("", TextInputMode.Text, ShiftState.Once, 1, "q")]
    [InlineData("", TextInputMode.Name, ShiftState.Once, 1, "q")]
    [InlineData("Bob", TextInputMode.Text, ShiftState.Off, 1, "q")]
    [InlineData("", TextInputMode.Number, ShiftState.Off, 0, "1")]
    public void Opens_with_shift_for_an_empty_box_on_the_mode_s_first_row(
        string text, TextInputMode mode, ShiftState shift, int row, string label)
    {
        var pad = Pad(text, mode);

        Assert.Equal((shift, row, label, KeyboardLayout.Letters), (pad.Shift, pad.Row, pad.Selected.Label, pad.Layout));
    }

    [Fact]
    public void Starting_text_is_normalized_to_the_mode_and_max_length()
    {
        // In Name mode the space and the '!' are dropped, giving "abc9d", which the limit of 4
        // cuts to "abc9"; IsFull holds because the length equals the maximum.
        var pad = Pad("a b!c9d", TextInputMode.Name, max: 4);

        Assert.Equal("abc9", pad.Text);
        Assert.True(pad.IsFull);
    }

    [Fact]
    public void A_one_letter_shift_capitalises_one_letter_then_turns_off()
    {
        var pad = Pad();
        // Selected.Label stays "q"; LabelOf shows the shifted form while shift is on.
        Assert.Equal("Q", pad.LabelOf(pad.Selected));

        pad.Press();
        pad.Press();

        // The first press typed "Q" and used up the shift, so the second typed "q".
        Assert.Equal("Qq", pad.Text);
        Assert.Equal(ShiftState.Off, pad.Shift);
        Assert.Equal("q", pad.LabelOf(pad.Selected));
    }

    [Fact]
    public void Shift_cycles_off_once_locked_and_a_locked_shift_survives_typing()
    {
        // The box has text, so shift starts Off and the two toggles step Off, Once, Locked.
        var pad = Pad("x");
        // Row 3, column 0 is the shift key, whose label changes between "Shift" and "Caps".
        var shiftKey = pad.Rows[3][0];

        pad.ToggleShift();
        Assert.Equal(ShiftState.Once, pad.Shift);
        pad.ToggleShift();
        Assert.Equal((ShiftState.Locked, "Caps"), (pad.Shift, pad.LabelOf(shiftKey)));

        pad.Press();
        pad.Press();
        Assert.Equal(("xQQ", ShiftState.Locked), (pad.Text, pad.Shift));

        // Pressing the shift key while locked turns it off, which closes the cycle.
        Assert.True(pad.Select(shiftKey));
        pad.Press();
        Assert.Equal((ShiftState.Off, "Shift"), (pad.Shift, pad.LabelOf(shiftKey)));
    }

    [Fact]
    public void Space_keeps_a_one_letter_shift_and_a_full_box_types_nothing()
    {
        var pad = Pad(max: 1);
        SelectLabel(pad, "Space");

        // A space does not use up the one-letter shift.
        pad.Press();
        Assert.Equal((" ", ShiftState.Once), (pad.Text, pad.Shift));

        // Moves up from Space to a letter; the box already holds its one character, so the press
        // adds nothing and the shift is not spent.
        pad.Move(0, -1);
        pad.Press();
        Assert.Equal((" ", ShiftState.Once), (pad.Text, pad.Shift));
        Assert.False(pad.Type('a'));
    }

    [Theory]
    [InlineData(-1, 9)]
    [InlineData(1, 1)]
    [InlineData(10, 0)]
    [InlineData(-11, 9)]
    public void Moving_sideways_wraps_around_the_row(int dx, int column)
    {
        var pad = Pad();

        pad.Move(dx, 0);

        Assert.Equal((1, column), (pad.Row, pad.Column));
    }

    [Fact]
    public void Moving_through_the_wide_bottom_row_keeps_the_column_it_came_from()
    {
        var pad = Pad();
        pad.Move(-1, 0); // 'p', the last column

        pad.Move(0, 1);
        // From column 9 the moves go row 1, 2, 3, then row 4, where Done is reached.
        pad.Move(0, 5); // one row per move, whatever the size of dy
        pad.Move(0, 1);
        Assert.Equal((4, "Done"), (pad.Row, pad.Selected.Label));
        pad.Move(0, 1); // no row below: nothing moves
        Assert.Equal((4, "Done"), (pad.Row, pad.Selected.Label));

        // Going back up lands on column 9 of row 3, the column held from before the bottom row,
        // not one derived from Done's position.
        pad.Move(0, -1);
        Assert.Equal((3, 9), (pad.Row, pad.Column));
    }

    [Fact]
    public void Number_mode_skips_rows_and_keys_it_cannot_use()
    {
        var pad = Pad(mode: TextInputMode.Number);

        // Number mode skips the letter rows, so one move down reaches Delete.
        pad.Move(0, 1);
        Assert.Equal("Delete", pad.Selected.Label);
        pad.Move(1, 0);
        Assert.Equal("Done", pad.Selected.Label);
        pad.Move(1, 0); // wraps past the disabled layout and space keys
        Assert.Equal("Delete", pad.Selected.Label);
        // Moving up skips the letter rows again and returns to the digit row.
        pad.Move(0, -1);
        Assert.Equal(0, pad.Row);

        // Shift cannot be turned on in Number mode; a letter key cannot be selected, and only
        // digits can be typed.
        pad.ToggleShift();
        Assert.Equal(ShiftState.Off, pad.Shift);
        Assert.False(pad.Select(pad.Rows[1][0]));
        Assert.False(pad.Type('a'));
        Assert.True(pad.Type('7'));
    }

    [Fact]
    public void Disabled_keys_are_not_selected_or_pressed_in_name_mode()
    {
        var pad = Pad(mode: TextInputMode.Name);

        Assert.False(pad.Select(pad.Rows[4][1])); // space
        Assert.False(pad.Select(pad.Rows[3][8])); // ','
        Assert.False(pad.Select(new KeyboardKey(KeyboardKeyKind.Character, "q", 1, 'q'))); // an equal copy is not on the pad
        // The layout toggle does nothing in Name mode, and '-' is refused there.
        pad.ToggleLayout();
        Assert.Equal(KeyboardLayout.Letters, pad.Layout);
        Assert.False(pad.Type('-'));
    }

    [Fact]
    public void Layout_flip_keeps_the_column_and_the_symbols_page_ignores_shift()
    {
        var pad = Pad();
        // Five steps right from column 0 of row 1.
        pad.Move(5, 0); // 'y'

        // The flip keeps row 1 and column 5, which is '^' on the symbols page.
        pad.ToggleLayout();
        Assert.Equal((KeyboardLayout.Symbols, 1, 5, "^"), (pad.Layout, pad.Row, pad.Column, pad.Selected.Label));
        Assert.Equal(ShiftState.Once, pad.Shift);
        pad.ToggleShift();
        // The one-letter shift is kept, but neither toggling nor typing on the symbols page
        // changes it.
        Assert.Equal(ShiftState.Once, pad.Shift);
        pad.Press();
        Assert.Equal("^", pad.Text);

        // Pressing "ABC" flips back to letters without an action for the caller, and the selection
        // lands on "&123", the flip key of that layout.
        SelectLabel(pad, "ABC");
        Assert.Equal(KeyboardAction.None, pad.Press());
        Assert.Equal((KeyboardLayout.Letters, 4, "&123"), (pad.Layout, pad.Row, pad.Selected.Label));
    }

    [Fact]
    public void Backspace_removes_one_character_and_is_false_when_empty()
    {
        var pad = Pad("ab");
        SelectLabel(pad, "Delete");

        // The Delete key and Backspace both remove the last character; Backspace returns false
        // once there is nothing left to remove.
        pad.Press();
        Assert.Equal("a", pad.Text);
        Assert.True(pad.Backspace());
        Assert.False(pad.Backspace());
        Assert.Equal("", pad.Text);
    }

    [Fact]
    public void Done_submits_without_changing_the_text()
    {
        var pad = Pad("hi");
        SelectLabel(pad, "Done");

        // Done reports Submit and leaves the text as it was.
        Assert.Equal(KeyboardAction.Submit, pad.Press());
        Assert.Equal("hi", pad.Text);
    }
}
