namespace Alratra.Hub.Core.Input
{
    /// <summary>
    /// The kinds of key on the on-screen keyboard; only Char keys use the Char value.
    /// </summary>
    public enum KeyboardKeyKind
    {
        Char,
        Shift,
        Backspace,
        Space,
        Enter
    }

    /// <summary>
    /// Width defaults to 1; non-Char keys leave Char as '\0'.
    /// </summary>
    public sealed record KeyboardKey(KeyboardKeyKind Kind, string Label, double Width = 1, char Char = '\0');
}
