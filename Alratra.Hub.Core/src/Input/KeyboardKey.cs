/*
 * Record describing one key: its kind, label, relative width and the character it produces.
 */
namespace Alratra.Hub.Core.Input
{
    public sealed record KeyboardKey(KeyboardKeyKind Kind, string Label, double Width = 1, char Char = '\0');
}
