using Microsoft.Maui.Graphics;

namespace Alratra.Hub.Services;

/// <summary>
/// The focus treatment shared across controller pages: a solid outline, a soft glow shadow
/// behind it, and for buttons a gentle scale-up, instead of a recolor (or underline) that
/// suits a mouse but is invisible from across the room.
/// </summary>
internal static class FocusRing
{
    public static readonly Color Accent = Color.FromArgb("#38C9F2");
    private static readonly Color PillIdle = Color.FromArgb("#0FFFFFFF");
    private static readonly Color PillFocused = Color.FromArgb("#3338C9F2");

    /// <summary>Accent glow spilling past the focused item.</summary>
    public static Microsoft.Maui.Controls.Shadow Glow(float opacity = 0.75f, float radius = 22) => new()
    {
        Brush = new SolidColorBrush(Accent),
        Offset = new Point(0, 0),
        Opacity = opacity,
        Radius = radius,
    };

    /// <summary>Accent outline, glow and pill tint around a <see cref="Microsoft.Maui.Controls.Border"/>
    /// focus surface; clears all of it when the pill loses focus.</summary>
    public static void Apply(Microsoft.Maui.Controls.Border pill, bool focused)
    {
        // Transparent rather than a null brush, so the outline is cleared while the Stroke
        // property stays set.
        pill.Stroke = new SolidColorBrush(focused ? Accent : Colors.Transparent);
        pill.StrokeThickness = focused ? 2 : 0;
        // Idle pills keep a faint white tint instead of no background, so unfocused items remain
        // visible as targets.
        pill.BackgroundColor = focused ? PillFocused : PillIdle;
        // A slightly fainter, tighter glow than buttons use, since the pill already gains a tinted
        // fill.
        pill.Shadow = focused ? Glow(opacity: 0.6f, radius: 18) : null;
    }

    /// <summary>White outline, glow and gentle scale-up around a <see cref="Microsoft.Maui.Controls.Button"/>;
    /// accent alone against the dark header background disappears in exactly the den scenario
    /// this treatment is for. Restores the neutral state when focus leaves.</summary>
    public static void Apply(Microsoft.Maui.Controls.Button button, bool focused)
    {
        button.BorderColor = focused ? Colors.White : Colors.Transparent;
        button.BorderWidth = focused ? 2.5 : 0;
        button.Shadow = focused ? Glow(radius: 22) : null;

        // Stops any scale still running from a previous focus change, so rapid focus moves cannot
        // leave a button stuck at the wrong size.
        button.CancelAnimations();
        // Fire-and-forget: focus handlers do not wait on the 160 ms animation; 1.06 gives a 6%
        // enlargement.
        _ = button.ScaleToAsync(focused ? 1.06 : 1.0, 160, Easing.CubicOut);
    }
}
