using Alratra.Hub.Services;

namespace Alratra.Hub.Controls;

/// <summary>
/// The launcher wall's spatial tile: it sits open and translucent (the art
/// showing through), and when it is current it grows and turns opaque beneath
/// a white focus ring — the wall's one unambiguous "you are here" cue.
/// </summary>
public sealed class FocusTile : Border
{
    /// <summary>
    /// Name shared by every commit and abort, so a new Render cancels the grow still running from
    /// the previous change before starting its own.
    /// </summary>
    private const string GrowAnimation = "FocusTileGrow";
    private const double IdleOpacity = 0.62;

    /// <summary>
    /// Only a change of focus animates; size changes below snap straight to the new size.
    /// </summary>
    public static readonly BindableProperty IsCurrentProperty =
        BindableProperty.Create(nameof(IsCurrent), typeof(bool), typeof(FocusTile), false,
            propertyChanged: (b, _, _) => ((FocusTile)b).Render(animate: true));

    public static readonly BindableProperty IdleSizeProperty =
        BindableProperty.Create(nameof(IdleSize), typeof(Size), typeof(FocusTile), new Size(199, 112),
            propertyChanged: (b, _, _) => ((FocusTile)b).Render(animate: false));

    public static readonly BindableProperty CurrentSizeProperty =
        BindableProperty.Create(nameof(CurrentSize), typeof(Size), typeof(FocusTile), new Size(256, 144),
            propertyChanged: (b, _, _) => ((FocusTile)b).Render(animate: false));

    public FocusTile()
    {
        StrokeThickness = 0;
        Stroke = Colors.White;
        // Applies the idle look at construction, before any handler exists, so the tile starts
        // small and translucent.
        Render(animate: false);
    }

    public bool IsCurrent
    {
        get => (bool)GetValue(IsCurrentProperty);
        set => SetValue(IsCurrentProperty, value);
    }

    public Size IdleSize
    {
        get => (Size)GetValue(IdleSizeProperty);
        set => SetValue(IdleSizeProperty, value);
    }

    public Size CurrentSize
    {
        get => (Size)GetValue(CurrentSizeProperty);
        set => SetValue(CurrentSizeProperty, value);
    }

    private void Render(bool animate)
    {
        var target = IsCurrent ? CurrentSize : IdleSize;

        // The ring belongs to the current tile and to nobody else, with the
        // same glow as other focused surfaces (FocusRing).
        StrokeThickness = IsCurrent ? 3 : 0;
        Shadow = IsCurrent ? FocusRing.Glow(0.7f, 28f) : null;

        // Cancelled on both paths, so a snap never gets overwritten by a stale animation frame.
        this.AbortAnimation(GrowAnimation);

        // Without a handler the animation has nothing to drive, so the values are set directly.
        if (!animate || Handler is null)
        {
            WidthRequest = target.Width;
            HeightRequest = target.Height;
            Opacity = IsCurrent ? 1.0 : IdleOpacity;
            return;
        }

        // A negative request means no size has been set yet; starting from the target makes the
        // first animation a no-op instead of growing from -1.
        var fromWidth = WidthRequest < 0 ? target.Width : WidthRequest;
        var fromHeight = HeightRequest < 0 ? target.Height : HeightRequest;
        var fromOpacity = Opacity;
        var toOpacity = IsCurrent ? 1.0 : IdleOpacity;

        // Linear interpolation from the current values: growing from 199x112 to 256x144 at t=0.5
        // gives about 227.5x128 before easing.
        new Animation(t =>
        {
            WidthRequest = fromWidth + ((target.Width - fromWidth) * t);
            HeightRequest = fromHeight + ((target.Height - fromHeight) * t);
            Opacity = fromOpacity + ((toOpacity - fromOpacity) * t);
        }).Commit(this, GrowAnimation, length: 200, easing: Easing.CubicOut);
    }
}
