namespace Alratra.Hub.Core.Input
{
    /// <summary>
    /// Maps a physical key <c>code</c> to the key name a native keyboard backend reports as
    /// <c>KeyInput.Key</c>: left/right modifiers collapse to their generic name, the numpad
    /// Enter becomes Enter, Space becomes a space, and every other code is returned unchanged.
    /// </summary>
    public static class KeyNames
    {
        /// <summary>
        /// Matching is exact and case-sensitive; an unlisted code, including null, is returned as
        /// it was passed.
        /// </summary>
        public static string NamedKey(string code) => code switch
        {
            "ShiftLeft" or "ShiftRight" => "Shift",
            "ControlLeft" or "ControlRight" => "Control",
            "AltLeft" or "AltRight" => "Alt",
            "MetaRight" or "MetaLeft" => "Meta",
            "NumpadEnter" => "Enter",
            "Space" => " ",
            _ => code
        };
    }
}
