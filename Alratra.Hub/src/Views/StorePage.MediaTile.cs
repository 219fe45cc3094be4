/*
 * Builds a store-page media thumbnail tile in code and looks up the theme resources it uses. The
 * item bound to the tile drives its state. Data triggers on IsCurrent and IsFocused raise its
 * opacity and change its stroke and shadow. A tap runs SelectMediaCommand on the nearest
 * StoreViewModel ancestor, and bindings fill the thumbnail, a play badge and an optional caption.
 * LookupResource checks the page's resources before the application's, so a page key hides an app
 * key of the same name.
 */
namespace Alratra.Hub.Views
{
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Controls.Shapes;
    using Microsoft.Maui.Graphics;
    using Alratra.Hub.Controls;
    using Alratra.Hub.ViewModels;

    public partial class StorePage
    {
        /// <summary>
        /// Bindings resolve against whatever item becomes the tile's BindingContext: the tile
        /// itself sets none.
        /// </summary>
        private Border CreateMediaTile()
        {
            var tile = new Border
            {
                HeightRequest = 99d,
                WidthRequest = 176d,
                Opacity = 0.6d,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                StrokeThickness = 0d,
            };
            // Resource values are copied once with SetValue rather than linked as dynamic
            // resources, so a later change to these keys does not reach an existing tile.
            tile.SetValue(VisualElement.BackgroundColorProperty, LookupResource("HubTileLow"));
            tile.SetValue(Border.StrokeProperty, LookupResource("HubAccent"));

            // The idle shadow has zero opacity, so it is invisible until the focus trigger swaps
            // in the visible shadow, and it comes back when focus ends.
            var idleShadow = new Shadow
            {
                Offset = new Point(0d, 0d),
                Opacity = 0f,
                Radius = 18f,
            };
            idleShadow.SetValue(Shadow.BrushProperty, LookupResource("HubAccent"));
            tile.Shadow = idleShadow;

            var tap = new TapGestureRecognizer();
            // FindAncestorBindingContext at level 1 walks up to the first ancestor whose
            // BindingContext is a StoreViewModel, so the command lives on the page model rather
            // than the item.
            tap.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("SelectMediaCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(StoreViewModel), 1)));
            // The "." path passes the tile's own item as the command parameter.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            tile.GestureRecognizers.Add(tap);

            // This trigger and the focus trigger set the same three properties: current gives a
            // thin white outline, focus gives a thicker accent one.
            var currentTrigger = new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsCurrent"),
                Value = "True",
            };
            currentTrigger.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1d });
            currentTrigger.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = Brush.White });
            currentTrigger.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1.5 });
            tile.Triggers.Add(currentTrigger);

            var accent = LookupResource("HubAccent");
            var focusShadow = new Shadow
            {
                Offset = new Point(0d, 0d),
                Opacity = 0.7f,
                Radius = 18f,
            };
            focusShadow.SetValue(Shadow.BrushProperty, LookupResource("HubAccent"));

            var focusTrigger = new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsFocused"),
                Value = "True",
            };
            focusTrigger.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1d });
            focusTrigger.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = accent });
            focusTrigger.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 3d });
            // The focus shadow has 0.7 opacity, and it replaces the idle shadow only while
            // IsFocused holds.
            focusTrigger.Setters.Add(new Setter { Property = VisualElement.ShadowProperty, Value = focusShadow });
            tile.Triggers.Add(focusTrigger);

            var content = new Grid();

            // The thumbnail is added first, so the badge and caption draw on top. AspectFill crops
            // the image to cover the whole 176 by 99 tile.
            var thumbnail = new FadeImage { Aspect = Aspect.AspectFill };
            thumbnail.SetBinding(Image.SourceProperty, new Binding("Thumbnail"));
            content.Children.Add(thumbnail);

            var playBadge = new Border
            {
                BackgroundColor = new Color(0.011764706f, 0.015686275f, 0.039215688f, 0.7019608f),
                HeightRequest = 36d,
                WidthRequest = 36d,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                StrokeShape = new Ellipse(),
                StrokeThickness = 0d,
            };
            playBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVideo"));

            var playIcon = new Label
            {
                Margin = new Thickness(3d, 0d, 0d, 0d),
                FontSize = 14d,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Text = "▶",
            };
            playIcon.SetValue(Label.TextColorProperty, LookupResource("HubText"));
            playBadge.Content = playIcon;
            content.Children.Add(playBadge);

            // End alignment plus the 6-unit bottom and 8-unit left margins pin the caption to the
            // lower-left corner.
            var caption = new Label
            {
                Margin = new Thickness(8d, 0d, 0d, 6d),
                FontFamily = "OpenSansSemibold",
                FontSize = 10d,
                CharacterSpacing = 1.5,
                VerticalOptions = LayoutOptions.End,
            };
            caption.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasCaption"));
            caption.SetBinding(Label.TextProperty, new Binding("Caption"));
            caption.SetValue(Label.TextColorProperty, LookupResource("HubText"));
            content.Children.Add(caption);

            tile.Content = content;
            return tile;
        }

        /// <summary>
        /// Returns null when neither dictionary has the key, or when there is no current
        /// application, and callers pass that null straight on to SetValue or to a Setter.
        /// </summary>
        private object? LookupResource(string key)
        {
            if (Resources.TryGetValue(key, out var value))
                return value;

            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;

            return null;
        }
    }
}
