/*
 * Provides typed bindings over store media and detail view models, plus a data template for
 * spotlight thumbnails. Each tile is a dimmed, rounded border wrapping a cover image. A tap runs
 * the spotlight command of the nearest StoreViewModel ancestor, passing the tapped item. The
 * item's IsCurrent flag brightens the tile and shows its outline.
 */
using Microsoft.Maui.Controls;        // punto de entrada de MAUI Controls
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Alratra.Hub.Controls;
using Alratra.Hub.ViewModels;

namespace Alratra.Hub.Views
{
    public partial class StorePage
    {
        /// <summary>
        /// Binding.Create with a static lambda yields a typed binding, not a string path; the
        /// BindingContext at runtime must be the lambda's source type.
        /// </summary>
        internal static BindingBase CreateIsVideoBinding() =>
            Binding.Create(static (StoreMediaItem source) => source.IsVideo);

        internal static BindingBase CreateHasCaptionBinding() =>
            Binding.Create(static (StoreMediaItem source) => source.HasCaption);

        internal static BindingBase CreateCaptionBinding() =>
            Binding.Create(static (StoreMediaItem source) => source.Caption);

        internal static BindingBase CreateHasSimilarBinding() =>
            Binding.Create(static (StoreDetailViewModel source) => source.HasSimilar);

        internal static BindingBase CreateSimilarItemsBinding() =>
            Binding.Create(static (StoreDetailViewModel source) => source.Similar.Items);

        internal static DataTemplate CreateSpotlightTemplate() => new DataTemplate(() =>
        {
            // The factory lambda runs once per realized item, so each tile gets its own image,
            // gesture and trigger.
            var image = new FadeImage
            {
                Aspect = Aspect.AspectFill
            };
            // String path resolved at runtime against the item, which must expose Game with
            // CoverUrl.
            image.SetBinding(Image.SourceProperty, new Binding("Game.CoverUrl"));

            var tap = new TapGestureRecognizer();
            // Level 1 climbs to the first ancestor whose BindingContext is a StoreViewModel, so
            // the command lives on the page model, not the item.
            tap.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("SelectSpotlightCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(StoreViewModel), 1)));
            // "." passes the whole item so the command knows which spotlight was tapped.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));

            var tile = new Border
            {
                BackgroundColor = Application.Current!.Resources["HubTileLow"] as Color,
                HeightRequest = 50,
                Opacity = 0.55,
                Stroke = Colors.White,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                StrokeThickness = 0,
                WidthRequest = 88,
                GestureRecognizers =
                {
                    tap
                },
                Triggers =
                {
                    new DataTrigger(typeof(Border))
                    {
                        // When IsCurrent matches, opacity rises from 0.55 to 1 and stroke
                        // thickness from 0 to 2, revealing the white outline; the defaults return
                        // when it stops matching.
                        Binding = new Binding("IsCurrent"),
                        Value = "True",
                        Setters =
                        {
                            new Setter { Property = VisualElement.OpacityProperty, Value = 1d },
                            new Setter { Property = Border.StrokeThicknessProperty, Value = 2.0 }
                        }
                    }
                },
                Content = image
            };
            return tile;
        });
    }
}
