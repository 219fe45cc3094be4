/*
 * A Border that grows to 1.07 scale, goes fully opaque and gains a 3-wide white stroke and glow
 * while IsCurrent is true, and returns to scale 1, 0.86 opacity and no stroke otherwise. Changes
 * to IsCurrent animate over 180 ms. The constructor's render, and any render without a handler,
 * set the values at once.
 */
using Microsoft.Maui.Controls;
using Alratra.Hub.Services;

namespace Alratra.Hub.Controls;

/// <summary>A card that steps forward, with a glowing border, while it is <see cref="IsCurrent"/>.</summary>
public sealed class FocusCard : Border
{
    public static readonly BindableProperty IsCurrentProperty = BindableProperty.Create(
        nameof(IsCurrent), typeof(bool), typeof(FocusCard), false, BindingMode.OneWay,
        propertyChanged: (b, _, _) => ((FocusCard)b).Render(true));

    const double CurrentScale = 1.07;
    const double IdleOpacity = 0.86;
    const string LiftAnimation = "FocusCardLift";

    public FocusCard()
    {
        Stroke = Colors.White;
        AnchorX = 0.5;
        // Bottom-centre anchor makes the card grow upward and sideways, keeping its bottom edge in
        // place.
        AnchorY = 1;
        Render(false);
    }

    public bool IsCurrent
    {
        get => (bool)GetValue(IsCurrentProperty);
        set => SetValue(IsCurrentProperty, value);
    }

    void Render(bool animate)
    {
        var toScale = IsCurrent ? CurrentScale : 1d;
        var toOpacity = IsCurrent ? 1d : IdleOpacity;
        StrokeThickness = IsCurrent ? 3 : 0;
        Shadow = FocusRing.Glow(IsCurrent ? 0.75f : 0, 30);
        // Drawing the current card above its siblings keeps its enlarged edges from being covered.
        ZIndex = IsCurrent ? 1 : 0;

        // Aborting first means a quick toggle animates from the mid-way values read below instead
        // of jumping, e.g. scale 1.035 back to 1.
        this.AbortAnimation(LiftAnimation);
        if (!animate || Handler is null)
        {
            Scale = toScale;
            Opacity = toOpacity;
            return;
        }
        var fromScale = Scale;
        var fromOpacity = Opacity;
        new Animation(t =>
        {
            Scale = fromScale + (toScale - fromScale) * t;
            Opacity = fromOpacity + (toOpacity - fromOpacity) * t;
        }).Commit(this, LiftAnimation, 16, 180, Easing.CubicOut);
    }
}
