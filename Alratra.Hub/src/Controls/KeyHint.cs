/*
 * Draws a controller button hint: a rounded badge showing Key, followed by a Text label, both
 * refreshed by Update whenever either bindable property changes. The badge colour comes from the
 * exact key string, so A, B, X and Y each get their own fill with dark ink, and any other key gets
 * a translucent white pill with white text.
 */
using Microsoft.Maui.Controls.Shapes;

namespace Alratra.Hub.Controls;

public sealed class KeyHint : HorizontalStackLayout
{
    private static readonly Color Ink = Color.FromArgb("#06101F");

    public static readonly BindableProperty KeyProperty =
        BindableProperty.Create(nameof(Key), typeof(string), typeof(KeyHint), string.Empty,
            propertyChanged: (b, _, _) => ((KeyHint)b).Update());

    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(KeyHint), string.Empty,
            propertyChanged: (b, _, _) => ((KeyHint)b).Update());

    private readonly Border _badge;
    private readonly Label _key;
    private readonly Label _text;

    public KeyHint()
    {
        Spacing = 8;
        VerticalOptions = LayoutOptions.Center;

        _key = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = 11,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };

        // MinimumWidthRequest matches HeightRequest and CornerRadius is half of it, so a
        // one-character key renders as a 24 by 24 circle while longer keys stretch into a pill
        // through the horizontal padding.
        _badge = new Border
        {
            HeightRequest = 24,
            MinimumWidthRequest = 24,
            Padding = new Thickness(6, 0),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            VerticalOptions = LayoutOptions.Center,
            Content = _key
        };

        _text = new Label
        {
            FontSize = 14,
            TextColor = Color.FromArgb("#BCD0EA"),
            VerticalOptions = LayoutOptions.Center
        };

        Children.Add(_badge);
        Children.Add(_text);
    }

    public string Key
    {
        get => (string)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Only the property-changed callbacks call this, not the constructor, so the labels stay empty
    /// and the badge keeps its default background until Key or Text is set to a new value.
    /// </summary>
    private void Update()
    {
        _key.Text = Key;
        _text.Text = Text;

        (var background, var foreground) = Key switch
        {
            "A" => (Color.FromArgb("#39D98A"), Ink),
            "B" => (Color.FromArgb("#FF4D6D"), Ink),
            "X" => (Color.FromArgb("#38C9F2"), Ink),
            "Y" => (Color.FromArgb("#FFCC3D"), Ink),
            _ => (Color.FromArgb("#40FFFFFF"), Colors.White)
        };

        _badge.BackgroundColor = background;
        _key.TextColor = foreground;
    }
}
