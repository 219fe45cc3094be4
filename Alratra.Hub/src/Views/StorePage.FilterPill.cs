/*
 * Builds a rounded pill view for one filter item in code. Its colors, stroke and shadow change
 * through data triggers on the item's IsSort, IsActive and IsFocused values. Tapping it runs the
 * enclosing StoreViewModel's SelectFilterCommand with the item as parameter. Colors come from page
 * resources first, then from application resources.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Alratra.Hub.ViewModels;

namespace Alratra.Hub.Views;

public partial class StorePage : ContentPage
{
	/// <summary>
	/// Looks in the page's own resources first and falls back to application resources. A key
	/// missing from both makes the application indexer throw.
	/// </summary>
	object FindPillResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
			return value;
		return Application.Current!.Resources[key];
	}

	Border CreateFilterPill()
	{
		var pill = new Border
		{
			Padding = new Thickness(18, 0),
			HeightRequest = 38,
			StrokeShape = new RoundRectangle { CornerRadius = 19 },
			StrokeThickness = 0
		};
		pill.SetValue(VisualElement.BackgroundColorProperty, FindPillResource("HubGlassStrong"));
		pill.SetValue(Border.StrokeProperty, FindPillResource("HubAccent"));

		// Opacity 0 keeps the shadow invisible until the focus trigger swaps in focusShadow.
		var shadow = new Shadow
		{
			Offset = new Point(0, 0),
			Opacity = 0f,
			Radius = 18f
		};
		shadow.SetValue(Shadow.BrushProperty, FindPillResource("HubAccent"));
		pill.Shadow = shadow;

		var tap = new TapGestureRecognizer();
		// Level 1 finds the nearest ancestor whose binding context is a StoreViewModel, because
		// the pill's own context is the filter item.
		tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("SelectFilterCommand",
			source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(StoreViewModel), 1)));
		// "." passes that filter item itself as the command parameter.
		tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
		pill.GestureRecognizers.Add(tap);

		// Sort pills are drawn outlined rather than filled, with a transparent background and a
		// 1-unit stroke.
		var sortTrigger = new DataTrigger(typeof(Border)) { Binding = new Binding("IsSort"), Value = "True" };
		sortTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
		sortTrigger.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = FindPillResource("HubStroke") });
		sortTrigger.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1.0 });
		pill.Triggers.Add(sortTrigger);

		var activeTrigger = new DataTrigger(typeof(Border)) { Binding = new Binding("IsActive"), Value = "True" };
		activeTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindPillResource("HubText") });
		pill.Triggers.Add(activeTrigger);

		var focusShadow = new Shadow
		{
			Offset = new Point(0, 0),
			Opacity = 0.7f,
			Radius = 18f
		};
		focusShadow.SetValue(Shadow.BrushProperty, FindPillResource("HubAccent"));

		// Focus thickens the accent stroke to 2.5 and shows a shadow at 0.7 opacity.
		var focusTrigger = new DataTrigger(typeof(Border)) { Binding = new Binding("IsFocused"), Value = "True" };
		focusTrigger.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = FindPillResource("HubAccent") });
		focusTrigger.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 2.5 });
		focusTrigger.Setters.Add(new Setter { Property = VisualElement.ShadowProperty, Value = focusShadow });
		pill.Triggers.Add(focusTrigger);

		var label = new Label
		{
			FontFamily = "OpenSansSemibold",
			FontSize = 14,
			VerticalOptions = LayoutOptions.Center
		};
		label.SetBinding(Label.TextProperty, new Binding("Label"));
		label.SetValue(Label.TextColorProperty, FindPillResource("HubText"));

		// An active pill's fill becomes the text color, so the label switches to the ink color to
		// stay readable.
		var activeLabelTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding("IsActive"), Value = "True" };
		activeLabelTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = FindPillResource("HubInk") });
		label.Triggers.Add(activeLabelTrigger);

		pill.Content = label;
		return pill;
	}
}
