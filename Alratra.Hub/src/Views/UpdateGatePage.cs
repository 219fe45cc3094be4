/*
 * Builds its layout in code: a title, a spinner, a status label, and a progress bar that stays
 * hidden until the first progress report. When the page appears it runs the updater with a
 * Progress<int> callback. If an update was applied, the page shows a restarting message and stays.
 * Otherwise it creates the start page from the factory and sets it as the window's page.
 */
using Microsoft.Maui.Graphics;
using Alratra.Hub.Services;

namespace Alratra.Hub.Views;

/// <summary>
/// Boot gate shown while an available update is checked for and applied. It reports
/// progress and only moves on to the start page when no update was applied.
/// </summary>
public sealed class UpdateGatePage : ContentPage
{
    private readonly AppUpdater _updater;
    /// <summary>
    /// Called only after the updater returns false, so the start page is never built during an
    /// update.
    /// </summary>
    private readonly Func<Page> _startFactory;
    private readonly Label _status;
    private readonly ProgressBar _progress;

    public UpdateGatePage(AppUpdater updater, Func<Page> startFactory)
    {
        _updater = updater;
        _startFactory = startFactory;
        BackgroundColor = Color.FromArgb("#512BD4");

        _status = new Label
        {
            Text = "Checking for updates…",
            TextColor = Colors.White,
            FontFamily = "OpenSansSemibold",
            FontSize = 14,
            HorizontalOptions = LayoutOptions.Center,
        };
        _progress = new ProgressBar
        {
            WidthRequest = 220,
            ProgressColor = Colors.White,
            HorizontalOptions = LayoutOptions.Center,
            IsVisible = false,
        };

        Content = new VerticalStackLayout
        {
            Spacing = 18,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = "ALRATRA",
                    TextColor = Colors.White,
                    FontFamily = "OpenSansSemibold",
                    FontSize = 40,
                    HorizontalOptions = LayoutOptions.Center,
                },
                new ActivityIndicator
                {
                    IsRunning = true,
                    Color = Colors.White,
                    HorizontalOptions = LayoutOptions.Center,
                },
                _status,
                _progress,
            },
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Progress<T> posts callbacks to the context captured here in OnAppearing, so they can
        // touch the controls.
        var progress = new Progress<int>(percent =>
        {
            _progress.IsVisible = true;
            // Percent maps to the bar's 0–1 range, so 45 becomes 0.45.
            _progress.Progress = percent / 100.0;
            _status.Text = $"Updating Alratra… {percent}%";
        });

        if (await _updater.TryUpdateToLatestAsync(progress))
        {
            _status.Text = "Restarting…";
            return;
        }

        var next = _startFactory();
        // Falls back to the application's first window when this page has none yet.
        var window = Window ?? Application.Current!.Windows[0];
        window.Page = next;
    }
}
