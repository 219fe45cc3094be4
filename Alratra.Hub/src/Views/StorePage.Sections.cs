/*
 * Builds two view trees in code, a store section and a metadata badge. Each element is bound to
 * property paths on whatever binding context it gets, not to concrete data. Styles, colors and the
 * card template are looked up by key through FindStaticResource, so a missing key stops the view
 * from being built. The section stacks a header above a horizontally scrolling row of cards, and
 * the cards are generated from the bound Items.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Alratra.Hub.Views {
    public partial class StorePage : global::Microsoft.Maui.Controls.ContentPage {
        // Section: optional header with title and caption, then a horizontal row of store cards.
        internal object CreateSectionView()
        {
            var section = new VerticalStackLayout();

            var header = new HorizontalStackLayout
            {
                Padding = new Thickness(40, 30, 40, 0),
                Spacing = 14
            };
            // When HasHeader is false the whole header is hidden, and its top padding of 30 goes
            // with it, so the cards move up.
            header.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasHeader"));

            var title = new Label();
            // The style is set with SetValue because the lookup returns an untyped object; an
            // absent key throws KeyNotFoundException here.
            title.SetValue(VisualElement.StyleProperty, FindStaticResource("SectionTitle"));
            title.SetBinding(Label.TextProperty, new Binding("Title"));
            header.Children.Add(title);

            var caption = new Label
            {
                FontSize = 14,
                VerticalOptions = LayoutOptions.Center
            };
            caption.SetBinding(Label.TextProperty, new Binding("Caption"));
            caption.SetValue(Label.TextColorProperty, FindStaticResource("HubTextSubtle"));
            header.Children.Add(caption);

            section.Children.Add(header);

            var scroller = new ScrollView
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
                Orientation = ScrollOrientation.Horizontal
            };

            var cards = new HorizontalStackLayout
            {
                Padding = new Thickness(40, 16, 40, 4),
                Spacing = CardSpacing
            };
            // Each element of Items becomes one child built from StoreCardTemplate, so the row
            // grows with the item count and the ScrollView lets it run past the page width.
            cards.SetValue(BindableLayout.ItemTemplateProperty, FindStaticResource("StoreCardTemplate"));
            cards.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Items"));

            scroller.Content = cards;
            section.Children.Add(scroller);

            return section;
        }

        // Metadata icon badge; items that are not required are drawn outlined instead of filled.
        internal object CreateMetaSlotView()
        {
            // StrokeThickness 0 hides the outline on the default filled badge; the trigger below
            // turns it on only for optional items.
            var slot = new Border
            {
                Padding = new Thickness(6),
                HeightRequest = 30,
                WidthRequest = 30,
                Stroke = new SolidColorBrush(Color.FromArgb("#59FFFFFF")),
                StrokeShape = new RoundRectangle { CornerRadius = 7 },
                StrokeThickness = 0
            };
            slot.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("HubGlassStrong"));
            slot.SetBinding(SemanticProperties.DescriptionProperty, new Binding("Description"));
            slot.SetBinding(ToolTipProperties.TextProperty, new Binding("Description"));

            var optionalTrigger = new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsRequired"),
                Value = "False"
            };
            // While the trigger matches, the glass fill becomes transparent and a 1.5 stroke
            // shows, giving the outlined look; otherwise the base values apply again.
            optionalTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
            optionalTrigger.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1.5 });
            slot.Triggers.Add(optionalTrigger);

            var icon = new Microsoft.Maui.Controls.Shapes.Path
            {
                Aspect = Stretch.Uniform,
                StrokeLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeThickness = 2
            };
            // Uniform stretch scales the bound geometry to fit the inner area, which is 30 minus 6
            // padding on each side, or 18 by 18.
            icon.SetBinding(Microsoft.Maui.Controls.Shapes.Path.DataProperty, new Binding("Icon"));
            icon.SetValue(Shape.StrokeProperty, FindStaticResource("HubText"));

            slot.Content = icon;

            return slot;
        }

        private object FindStaticResource(string key)
        {
            // Page resources are searched first, so a page key hides an application key with the
            // same name.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new global::System.Collections.Generic.KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
