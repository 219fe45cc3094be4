/*
 * Builds the Store page's views in code, one static factory per section. Each factory binds by
 * property name against whatever binding context the section inherits. The filter bar and the rows
 * list repeat a template once per item, so inside those templates the context is a FilterChip or a
 * StoreRow. The empty, error, placeholder and row-header parts stay in the tree and are shown or
 * hidden through boolean bindings. The parameterless constructor resolves its view model and input
 * service from the helper ServiceProvider and hands them to another constructor.
 */
using Microsoft.Maui.Controls;
using Alratra.Hub.Helper;
using Alratra.Hub.Services;
using Alratra.Hub.Services.Input;
using Alratra.Hub.ViewModels;
using ServiceProvider = Alratra.Hub.Helper.ServiceProvider;

namespace Alratra.Hub.Views;

/// <summary>
/// One top-level page hosting the whole Store experience.
/// </summary>
public partial class StorePage : ContentPage
{
    /// <summary>
    /// Allows the page to be created with no arguments. What happens when a service is not
    /// registered depends on ServiceProvider.GetService.
    /// </summary>
    public StorePage()
        : this(ServiceProvider.GetService<StoreViewModel>(), ServiceProvider.GetService<GameInputService>())
    {
    }

    private static View BuildBrowseHeader()
    {
        var title = new Label();
        title.SetBinding(Label.TextProperty, nameof(StoreViewModel.BrowseTitle));

        var caption = new Label();
        caption.SetBinding(Label.TextProperty, nameof(StoreViewModel.BrowseCaption));

        return new VerticalStackLayout { Children = { title, caption } };
    }

    private static View BuildFilterBar()
    {
        var bar = new HorizontalStackLayout();
        // BindableLayout creates one chip per entry in Filters. It calls BuildFilterChip through
        // the DataTemplate for each item, so every chip gets its own tap recognizer and triggers.
        bar.SetBinding(BindableLayout.ItemsSourceProperty, nameof(StoreViewModel.Filters));
        BindableLayout.SetItemTemplate(bar, new DataTemplate(BuildFilterChip));
        return bar;
    }

    private static View BuildFilterChip()
    {
        var tap = new TapGestureRecognizer();
        // The chip's own context is its FilterChip, so the command is found on the nearest
        // ancestor whose binding context is the StoreViewModel.
        tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(StoreViewModel.SelectFilterCommand),
            source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(StoreViewModel), 1)));
        // SelfPath passes the chip's own binding context, its FilterChip, as the command
        // parameter, so SelectFilterCommand receives the chip that was tapped.
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, Binding.SelfPath);

        var sortIcon = new Image();
        sortIcon.SetBinding(VisualElement.IsVisibleProperty, nameof(FilterChip.IsSort));

        var chip = new Border();
        chip.GestureRecognizers.Add(tap);

        // A DataTrigger reverts its setter when the condition stops holding, so the border returns
        // to its default thickness once IsActive turns false.
        var active = new DataTrigger(typeof(Border)) { Binding = new Binding(nameof(FilterChip.IsActive)), Value = true };
        active.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 2.0 });
        chip.Triggers.Add(active);

        // Focus and active state use separate properties, thickness and opacity, so a chip that is
        // both active and focused shows both cues at once.
        var focused = new DataTrigger(typeof(Border)) { Binding = new Binding(nameof(FilterChip.IsFocused)), Value = true };
        focused.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.8 });
        chip.Triggers.Add(focused);

        var text = new Label();
        text.SetBinding(Label.TextProperty, nameof(FilterChip.Label));

        var activeText = new DataTrigger(typeof(Label)) { Binding = new Binding(nameof(FilterChip.IsActive)), Value = true };
        activeText.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        text.Triggers.Add(activeText);

        chip.Content = new HorizontalStackLayout { Children = { sortIcon, text } };
        return chip;
    }

    private static View BuildInstalledHeader()
    {
        var caption = new Label();
        caption.SetBinding(Label.TextProperty, nameof(StoreViewModel.InstalledCaption));

        // IsRunning is fixed at true and only visibility is bound, so the spinner is animated
        // exactly while IsPlaceholderVisible is true.
        var placeholder = new ActivityIndicator { IsRunning = true };
        placeholder.SetBinding(VisualElement.IsVisibleProperty, nameof(StoreViewModel.IsPlaceholderVisible));

        return new VerticalStackLayout { Children = { caption, placeholder } };
    }

    private static View BuildRows()
    {
        var rows = new VerticalStackLayout();
        rows.SetBinding(BindableLayout.ItemsSourceProperty, nameof(StoreViewModel.Rows));
        BindableLayout.SetItemTemplate(rows, new DataTemplate(BuildRow));
        return rows;
    }

    private static View BuildRow()
    {
        var header = new VerticalStackLayout();
        // Only the title and caption are hidden when HasHeader is false. The tile strip below them
        // stays visible.
        header.SetBinding(VisualElement.IsVisibleProperty, nameof(StoreRow.HasHeader));

        var title = new Label();
        title.SetBinding(Label.TextProperty, nameof(StoreRow.Title));

        var caption = new Label();
        caption.SetBinding(Label.TextProperty, nameof(StoreRow.Caption));

        header.Children.Add(title);
        header.Children.Add(caption);

        var tiles = new CollectionView { ItemsLayout = LinearItemsLayout.Horizontal };
        tiles.SetBinding(ItemsView.ItemsSourceProperty, nameof(StoreRow.Items));

        return new VerticalStackLayout { Children = { header, tiles } };
    }

    private static View BuildEmptyState()
    {
        var panel = new VerticalStackLayout();
        // The empty and error panels are bound to separate flags, so if IsTabEmpty and HasError
        // are both true, both panels show.
        panel.SetBinding(VisualElement.IsVisibleProperty, nameof(StoreViewModel.IsTabEmpty));

        var title = new Label();
        title.SetBinding(Label.TextProperty, nameof(StoreViewModel.EmptyTitle));

        var text = new Label();
        text.SetBinding(Label.TextProperty, nameof(StoreViewModel.EmptyText));

        panel.Children.Add(title);
        panel.Children.Add(text);
        return panel;
    }

    private static View BuildErrorState()
    {
        var panel = new VerticalStackLayout();
        panel.SetBinding(VisualElement.IsVisibleProperty, nameof(StoreViewModel.HasError));

        var message = new Label();
        message.SetBinding(Label.TextProperty, nameof(StoreViewModel.ErrorMessage));

        panel.Children.Add(message);
        return panel;
    }

    private static View BuildDetailHost()
    {
        var detail = new ContentView();
        // Binding BindingContext to Detail means any content later placed in this view binds
        // against the detail object rather than the StoreViewModel.
        detail.SetBinding(BindableObject.BindingContextProperty, nameof(StoreViewModel.Detail));
        return detail;
    }
}
