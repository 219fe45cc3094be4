namespace Alratra.Hub.Core.Input;

/// <summary>
/// The on-screen qwerty / numeric pad as pure data and a selection model.
/// The view renders this; the overlay drives it.
///
/// The grid is ten columns wide and every row fills it. Wider keys are made of
/// several cells rather than of a wider grid, because the grid's width has to stay
/// the same on every row.
/// </summary>
public sealed class OnScreenKeyboardModel
{
    // ---------------------------------------------------------- layouts
    public const int Columns = 10;

    /// <summary>
    /// Every row's key widths add up to Columns. The shift row is 1 + 9 and the bottom row is 2 + 4
    /// + 2 + 2, so each is 10. CenterOf and the vertical moves rely on the cells lining up.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<KeyboardKey>> LettersRows =
    [
        Chars("1234567890"),
        Chars("qwertyuiop"),
        Chars("asdfghjkl'"),
        [new(KeyboardKeyKind.Shift, "Shift", 1), .. Chars("zxcvbnm,.")],
        BottomRow("&123"),
    ];

    /// <summary>
    /// The symbols page has no shift key. Both pages end in the same bottom row, so the Layout key
    /// stays in the same place when the page flips.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<KeyboardKey>> SymbolRows =
    [
        Chars("1234567890"),
        Chars("!@#$%^&*()"),
        Chars("-_=+[]{};:"),
        Chars("~`|\\/<>?\"'"),
        BottomRow("ABC"),
    ];

    private double _preferredX;

    public OnScreenKeyboardModel(TextInputRequest request)
    {
        // The request is normalised before Text is copied. The pad then starts from text the mode
        // allows, already cut to MaxLength, so IsFull is true from the start for a full caller
        // text.
        Request = request.Normalized();
        Text = Request.Text;

        // An empty field wants something capitalised, which is what people expect
        // from a box that has them type their own name.
        if (Text.Length == 0 && Request.Mode is not TextInputMode.Number)
            Shift = ShiftState.Once;

        // Number mode starts on the digit row. The other modes start on the qwerty row, below the
        // digits.
        SelectFirstEnabled(Request.Mode is TextInputMode.Number ? 0 : 1);
    }

    public TextInputRequest Request { get; }

    /// <summary>What has been typed so far. The caller's text until the first press,
    /// so a pad that is opened and taken away again has changed nothing.</summary>
    public string Text { get; private set; }

    public KeyboardLayout Layout { get; private set; }

    public ShiftState Shift { get; private set; }

    public IReadOnlyList<IReadOnlyList<KeyboardKey>> Rows => Layout switch
    {
        KeyboardLayout.Symbols => SymbolRows,
        _ => LettersRows,
    };

    public int Row { get; private set; }
    public int Column { get; private set; }
    public KeyboardKey Selected => Rows[Row][Column];

    public bool IsFull => Text.Length >= Request.MaxLength;

    /// <summary>
    /// Whether this key can be used in the request's mode. A key that cannot be used
    /// is still drawn; it is only skipped by the selection and ignored when pressed.
    /// </summary>
    public bool IsEnabled(KeyboardKey key) => key.Kind switch
    {
        KeyboardKeyKind.Character => TextInputRequest.Allows(Request.Mode, key.Char),
        KeyboardKeyKind.Shift => Request.Mode is not TextInputMode.Number,
        KeyboardKeyKind.Layout => Request.Mode is TextInputMode.Text,
        KeyboardKeyKind.Space => Request.Mode is TextInputMode.Text,
        _ => true,
    };

    /// <summary>What a key is called on the pad. Character keys show what they would
    /// type right now, so they are capitalised while the shift is on; a locked shift
    /// reads <c>Caps</c>.</summary>
    public string LabelOf(KeyboardKey key)
        => key.Kind is KeyboardKeyKind.Character
           ? CharOf(key).ToString()
           : key.Kind is KeyboardKeyKind.Shift && Shift is ShiftState.Locked
               ? "Caps"
               : key.Label;

    /// <summary>
    /// Moves the selection. Columns wrap: stepping right off the row's edge lands on
    /// the first enabled key of the same row. Keys that are not enabled are skipped,
    /// and a row without any enabled key is passed over.
    /// </summary>
    public void Move(int dx, int dy)
    {
        if (dx != 0)
        {
            var row = Rows[Row];
            // Stops one step short of a full lap, so the key it started on is never tested again.
            // With no other enabled key in the row, Column stays where it was.
            for (var step = 1; step < row.Count; step++)
            {
                var column = Wrap(Column + dx * step, row.Count);
                if (IsEnabled(row[column]))
                {
                    Column = column;
                    break;
                }
            }
            // Taken even when nothing moved, so the next vertical move aims for the key actually
            // selected.
            _preferredX = CenterOf(Row, Column);
        }

        if (dy != 0)
        {
            // The next row in that direction with an enabled key; the one nearest
            // the column the selection has been moving along is taken.
            for (var row = Row + Math.Sign(dy); row >= 0 && row < Rows.Count; row += Math.Sign(dy))
            {
                // The preferred x is left as it was, so moving through a narrow row and on does
                // not drift the column.
                var column = NearestEnabled(row, _preferredX);
                if (column is not null) { Row = row; Column = column.Value; return; }
            }
        }
    }

    /// <summary>Jumps straight to a key, for a pointer. False when the key is not on
    /// the current page or is not enabled; the arrows use <see cref="Move"/>.</summary>
    public bool Select(KeyboardKey key)
    {
        for (var row = 0; row < Rows.Count; row++)
        {
            var column = IndexOf(Rows[row], key);
            // Keys match by reference only. A key from the other page, or an equal copy, is never
            // found.
            if (column < 0 || !IsEnabled(key)) continue;

            Row = row;
            Column = column;
            _preferredX = CenterOf(row, column);
            return true;
        }
        return false;
    }

    /// <summary>Presses the selected key. Returns <c>Submit</c> for the key that ends
    /// the input; the overlay treats it as Submit, not as a character.</summary>
    public KeyboardAction Press()
    {
        var key = Selected;
        if (!IsEnabled(key)) return KeyboardAction.None;

        switch (key.Kind)
        {
            case KeyboardKeyKind.Character:
                // When the box is full or the character is refused, nothing is typed and a
                // one-letter shift stays on.
                var typed = Type(CharOf(key));
                // A shift that only types one letter goes back off once it has done
                // that; holding it is what Caps is for, on a second press.
                if (typed && Shift is ShiftState.Once) Shift = ShiftState.Off;
                break;

            // Space leaves the shift as it is, so Once still applies to the next letter.
            case KeyboardKeyKind.Space:   Type(' '); break;
            case KeyboardKeyKind.Backspace: Backspace(); break;
            case KeyboardKeyKind.Shift:   ToggleShift(); break;
            case KeyboardKeyKind.Layout:  ToggleLayout(); break;

            case KeyboardKeyKind.Done:
                return KeyboardAction.Submit;
        }

        return KeyboardAction.None;
    }

    /// <summary>Appends one character, or does nothing when the box is full or does
    /// not allow it. False is how the overlay knows not to move anything.</summary>
    public bool Type(char c)
    {
        if (IsFull || !TextInputRequest.Allows(Request.Mode, c)) return false;
        Text += c;
        return true;
    }

    /// <summary>Removes the last character, pulling a full surrogate pair out
    /// together so nothing is left half a character. False when there was nothing
    /// to remove.</summary>
    public bool Backspace()
    {
        if (Text.Length is 0) return false;
        // Cuts 2 only when the last two chars form a valid high/low pair. A stray low surrogate is
        // removed alone.
        var length = Text.Length >= 2 && char.IsLowSurrogate(Text[^1]) && char.IsHighSurrogate(Text[^2]) ? 2 : 1;
        Text = Text[..^length];
        return true;
    }

    public void ToggleShift()
    {
        // The symbols page has no shift key, and CharOf ignores the shift there.
        if (Request.Mode is TextInputMode.Number || Layout is KeyboardLayout.Symbols) return;

        Shift = Shift switch
        {
            ShiftState.Off => ShiftState.Once,
            ShiftState.Once => ShiftState.Locked,
            _ => ShiftState.Off,
        };
    }

    /// <summary>Switches between the two pages. The selection stays as near the same
    /// column as it can, so pressing <c>&amp;123</c> and then coming straight back
    /// lands where the finger went.</summary>
    public void ToggleLayout()
    {
        if (Request.Mode is not TextInputMode.Text) return;

        // Measured before the page flips, because CenterOf reads the current page's rows.
        var x = CenterOf(Row, Column);

        Layout = Layout switch
        {
            KeyboardLayout.Letters => KeyboardLayout.Symbols,
            _ => KeyboardLayout.Letters,
        };

        // Row is kept across the flip, because both pages have the same number of rows. Row 0 is
        // the fallback when nothing on that row is enabled.
        if (NearestEnabled(Row, x) is { } column) Column = column;
        else SelectFirstEnabled(0);

        _preferredX = CenterOf(Row, Column);
    }

    /// <summary>
    /// Only the letters page applies the shift. ToUpperInvariant leaves digits and punctuation
    /// unchanged.
    /// </summary>
    private char CharOf(KeyboardKey key) => key.Char is var c && Layout is KeyboardLayout.Letters && Shift is not ShiftState.Off
        ? char.ToUpperInvariant(c)
        : c;

    private void SelectFirstEnabled(int fromRow)
    {
        for (var row = fromRow; row < Rows.Count; row++)
            for (var column = 0; column < Rows[row].Count; column++)
                if (IsEnabled(Rows[row][column]))
                {
                    Row = row;
                    Column = column;
                    _preferredX = CenterOf(row, column);
                    return;
                }
    }

    private int? NearestEnabled(int row, double x)
    {
        int? best = null;
        var bestDistance = double.MaxValue;
        for (var column = 0; column < Rows[row].Count; column++)
        {
            if (!IsEnabled(Rows[row][column])) continue;

            var distance = Math.Abs(CenterOf(row, column) - x);
            // Ties keep the earlier column, so a point exactly between two keys picks the left
            // one.
            if (distance >= bestDistance) continue;

            best = column;
            bestDistance = distance;
        }
        return best;
    }

    /// <summary>Where a key's middle is, in cells, with the row centred in the grid.
    /// Every row fills ten columns so the centring is a no-op today and is kept
    /// anyway, so that a row which ever does not is still chased from the middle.</summary>
    private double CenterOf(int row, int column)
    {
        var keys = Rows[row];
        // The offset is half the unfilled width. With a full row of 10 it is 0, so column 3 of the
        // shift row is 1 + 1 + 1 + 0.5 = 3.5.
        var x = (Columns - keys.Sum(k => k.Width)) / 2.0;
        for (var i = 0; i < column; i++) x += keys[i].Width;
        return x + keys[column].Width / 2.0;
    }

    private static int IndexOf(IReadOnlyList<KeyboardKey> row, KeyboardKey key)
    {
        for (var i = 0; i < row.Count; i++) if (ReferenceEquals(row[i], key)) return i;
        return -1;
    }

    /// <summary>
    /// Gives a result in [0, count) for negatives too. Wrap(-1, 10) is 9, where -1 % 10 alone would
    /// be -1.
    /// </summary>
    private static int Wrap(int value, int count) => ((value % count) + count) % count;

    // --------------------------------------------------------- grid plumbing

    private static KeyboardKey[] Chars(string chars)
        => [.. chars.Select(c => new KeyboardKey(KeyboardKeyKind.Character, c.ToString(), 1, c))];

    private static KeyboardKey[] BottomRow(string layoutLabel) =>
    [
        new(KeyboardKeyKind.Layout, layoutLabel, 2),
        new(KeyboardKeyKind.Space, "Space", 4),
        new(KeyboardKeyKind.Backspace, "Delete", 2),
        new(KeyboardKeyKind.Done, "Done", 2),
    ];
}
