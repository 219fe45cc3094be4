using System.Text.RegularExpressions;

namespace Alratra.Contracts.Api;

/// <summary>Shared username / gamer-tag rules.</summary>
public static partial class UserNameRules
{
    public const int MinLength = 3;
    public const int MaxLength = 16;

    /// <summary>Allowed in a gamer tag: letters A–Z, digits, and nothing else (no spaces or symbols).</summary>
    [GeneratedRegex(@"^[A-Za-z0-9]{3,16}\z")]
    private static partial Regex TagPattern();

    /// <summary>
    /// Applies the same 3 to 16 character alphanumeric pattern that GetError's length checks use,
    /// so both methods agree. Null returns false instead of throwing.
    /// </summary>
    public static bool IsValid(string? userName)
    {
        return userName != null && TagPattern().IsMatch(userName);
    }

    /// <summary>Null when valid; otherwise a short reason suitable for showing to the user.</summary>
    public static string? GetError(string? userName)
    {
        // The checks run in this order so a too-short or too-long tag gets a length message rather
        // than the generic character message. For example, "ab" reports the minimum length.
        if (string.IsNullOrEmpty(userName))
            return "Enter a gamer tag.";
        if (userName.Length < MinLength)
            return $"Use at least {MinLength} characters.";
        if (userName.Length > MaxLength)
            return $"Use at most {MaxLength} characters.";
        if (!IsValid(userName))
            return "Use letters and numbers only, with no spaces or symbols.";
        return null;
    }
}
