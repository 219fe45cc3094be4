namespace Alratra.Hub.Core.Input;

/// <summary>
/// A request for free text from the player, typed on the on-screen keyboard.
/// </summary>
/// <param name="Title">Prompt shown with the box.</param>
/// <param name="Text">What the box holds when the pad opens, rather than
/// <c>string.Empty</c>, so a caller who is rewording an existing name does not have
/// to re-type all of it first.</param>
/// <param name="Placeholder">Drawn in the box while it is empty, and not typed.</param>
/// <param name="MaxLength">Longest text accepted; clamped to
/// <see cref="LongestMaxLength"/> by <see cref="Normalized"/>.</param>
/// <param name="Mode"><c>Name</c> offers only letters and digits, <c>Number</c> only
/// digits, <c>Text</c> all that is printable. <c>Allows</c> and the model enforce it.</param>
public sealed record TextInputRequest(
    string Title = "",
    string Text = "",
    string Placeholder = "",
    int MaxLength = TextInputRequest.DefaultMaxLength,
    TextInputMode Mode = TextInputMode.Text)
{
    /// <summary>Used when a request asks for no positive maximum.</summary>
    public const int DefaultMaxLength = 64;

    /// <summary>The longest a request may ask for and the longest the model will
    /// let through.</summary>
    public const int LongestMaxLength = 256;

    /// <summary>Whether a character may be typed in the given mode.</summary>
    public static bool Allows(TextInputMode mode, char c) => mode switch
    {
        TextInputMode.Name => char.IsAsciiLetterOrDigit(c),
        TextInputMode.Number => char.IsAsciiDigit(c),
        _ => !char.IsControl(c) && !char.IsSurrogate(c),
    };

    /// <summary>Clamps <see cref="MaxLength"/>, drops characters the mode will not
    /// allow and keeps the rest in order, cut to the maximum. Null strings become
    /// empty ones.</summary>
    public TextInputRequest Normalized()
    {
        // Zero or a negative value becomes 64, and anything over 256 is capped. For example, 0
        // gives 64, 1000 gives 256 and 20 stays 20.
        var max = MaxLength <= 0 ? DefaultMaxLength : Math.Min(MaxLength, LongestMaxLength);
        // Filtering comes before Take, so refused characters do not use up length. "a!b" in Name
        // mode with max 2 keeps "ab".
        var kept = new string([.. (Text ?? "").Where(c => Allows(Mode, c)).Take(max)]);
        // Null strings are replaced, so the model can read Title, Placeholder and Text without
        // null checks.
        return this with { Title = Title ?? "", Placeholder = Placeholder ?? "", Text = kept, MaxLength = max };
    }

    /// <summary>An unrecognised or missing mode is <see cref="TextInputMode.Text"/>.</summary>
    public static TextInputMode ParseMode(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        "name" => TextInputMode.Name,
        "number" => TextInputMode.Number,
        _ => TextInputMode.Text,
    };
}

/// <summary>How a text input ended, and what was typed when it was submitted.</summary>
public sealed record TextInputResult(TextInputOutcome Outcome, string Text = "")
{
    /// <summary>
    /// Shared instances with empty text. A cancelled or busy result never carries typed text.
    /// </summary>
    public static readonly TextInputResult Cancelled = new(TextInputOutcome.Cancelled, "");
    public static readonly TextInputResult Busy = new(TextInputOutcome.Busy, "");
}

/// <summary>Which characters the pad offers.</summary>
public enum TextInputMode
{
    /// <summary>All printable characters.</summary>
    Text,

    /// <summary>Letters and digits only.</summary>
    Name,

    /// <summary>0..9 only, no shift, no letters.</summary>
    Number,
}

public enum TextInputOutcome
{
    /// <summary>The player sent what was typed.</summary>
    Submitted,

    /// <summary>The player abandoned the box. The field's text is discarded.</summary>
    Cancelled,

    /// <summary>A dialog was already open on that display.</summary>
    Busy,
}

public enum KeyboardKeyKind
{
    Character,

    /// <summary>Off, then on for the next letter, then on until pressed again.</summary>
    Shift,

    /// <summary>Flips between the letters page and the numeric and symbol page.</summary>
    Layout,

    Space,
    Backspace,

    /// <summary>Sends what has been typed. The on-screen keyboard's answer to <c>Enter</c>.</summary>
    Done,
}

public enum KeyboardLayout
{
    Letters,
    Symbols,
}

public enum ShiftState
{
    Off,
    Once,
    Locked,
}

/// <summary>What the on-screen keyboard's selection did that the overlay must act on,
/// as distinct from a plain move. <see cref="OnScreenKeyboardModel.Press"/>.</summary>
public enum KeyboardAction
{
    None,

    /// <summary>Send what has been typed. The model has done nothing about closing
    /// because it does not know where the text is allowed to go.</summary>
    Submit,
}
