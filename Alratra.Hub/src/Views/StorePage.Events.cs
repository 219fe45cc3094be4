/*
 * Connects page events to layout updates, the carousels, focus zones, the detail view, search and
 * back navigation. Size changes and the view model's load event trigger recalculation, and each
 * rotation tick moves both carousels one step. Search types straight into the entry when a
 * physical keyboard exists, and otherwise opens an on-screen keyboard while launcher keys are
 * detached. A shared _leaving flag stops back navigation from running twice and keeps launcher
 * keys from being reattached once the page is leaving.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Alratra.Hub.Core.Input;
using Alratra.Hub.Services;
using Alratra.Hub.Services.Input;
using Alratra.Hub.ViewModels;

namespace Alratra.Hub.Views;

public partial class StorePage
{
    private static readonly TimeSpan SpotlightInterval = TimeSpan.FromSeconds(9);
    private static readonly TimeSpan SlideInterval = TimeSpan.FromSeconds(7);
    private static readonly TimeSpan LoadDelay = TimeSpan.FromMilliseconds(32);

    // Top-bar indexes of search and account, after the three tabs.
    private const int Top_Search = 3;
    private const int Top_Account = 4;

    private void OnViewModelContentLoaded(object sender, EventArgs e)
    {
        OnContentLoaded();
    }

    private void OnPageSizeChanged(object sender, EventArgs e)
    {
        UpdateGridColumns();
        UpdateTopBar();
    }

    private void OnSpotlightSizeChanged(object sender, EventArgs e)
    {
        UpdateSpotlightHeight();
    }

    private void OnDetailSizeChanged(object sender, EventArgs e)
    {
        UpdateDetailLayout();
    }

    /// <summary>
    /// One timer drives both rotations, so the spotlight and the slides advance on the same tick.
    /// </summary>
    private void OnRotationTick(object sender, EventArgs e)
    {
        AdvanceSpotlight();
        AdvanceSlides();
    }

    private async Task HideDetailAsync()
    {
        // Stopping any fade still running, such as one from opening the detail, keeps it from
        // fighting the fades below.
        DetailView.CancelAnimations();
        FrontLayer.CancelAnimations();

        await Task.WhenAll(
            DetailView.FadeToAsync(0, 200, Easing.CubicIn),
            FrontLayer.FadeToAsync(1, 260, Easing.CubicOut));

        // The detail may have been reopened while the fade ran, so it is hidden only if it is
        // still closed once both fades finish.
        if (!_viewModel.IsDetailOpen)
        {
            DetailView.IsVisible = false;
        }
    }

    // ---- Navigation -------------------------------------------------

    // Tapping either shelf settles focus on that shelf's card, so the
    // focus treatment never jumps when the pointer takes over.
    private void OnCardTapped(object sender, EventArgs e)
    {
        // With the detail open, a tap moves focus to the similar-games zone only when a similar
        // game is selected; otherwise the zone stays as it is.
        if (!_viewModel.IsDetailOpen)
        {
            if (_zone != Zone.Rows)
            {
                SetZone(Zone.Rows);
            }
        }
        else if (_zone != Zone.DetailSimilar && _viewModel.SelectedSimilar is not null)
        {
            SetZone(Zone.DetailSimilar);
        }
    }

    private void OnMediaTapped(object sender, EventArgs e)
    {
        if (_zone != Zone.DetailMedia)
        {
            // So a screenshot tap selects its own zone first.
            SetZone(Zone.DetailMedia);
        }
    }

    private void OnDetailBackTapped(object sender, TappedEventArgs e) => CloseDetail();

    private void OnSpotlightTapped(object sender, TappedEventArgs e)
    {
        StoreGameViewModel game = _viewModel.SpotlightGame;
        if (game is not null)
        {
            OpenDetail(game);
        }
    }

    // ---- Search ------------------------------------------------------

    private void OnSearchTapped(object sender, TappedEventArgs e)
    {
        FocusTop(Top_Search);
        BeginSearch();
    }

    private void OnSearchPointerEntered(object sender, PointerEventArgs e) =>
        FocusTop(Top_Search);

    private void OnAccountPointerEntered(object sender, PointerEventArgs e) =>
        FocusTop(Top_Account);

    private void BeginSearch()
    {
        if (GameInputService.HasPhysicalKeyboard())
        {
            SearchEntry.Focus();
            return;
        }

        // The task is started and not awaited, so the tap handler returns at once.
        _ = SearchWithOnScreenKeyboardAsync();
    }

    private async Task SearchWithOnScreenKeyboardAsync()
    {
        // A second tap while the overlay is showing is ignored instead of stacking another
        // request.
        if (KeyboardOverlay.IsOpen)
        {
            return;
        }

        // Detaching routes key input to the overlay alone. The finally block reattaches even if
        // ShowAsync throws, but not when the page is leaving or is no longer the current page.
        LauncherKeys.Detach();

        string text;
        try
        {
            text = await KeyboardOverlay.ShowAsync(
                _input,
                new TextInputRequest("Search games", _viewModel.SearchText ?? string.Empty,
                    "Name, developer or category", 64),
                true);
        }
        finally
        {
            if (!_leaving && Shell.Current?.CurrentPage == this)
            {
                LauncherKeys.Attach(OnLauncherKey);
            }
        }

        // A null result means the keyboard was dismissed, so the search text stays unchanged.
        if (text is null)
        {
            return;
        }

        // Blank input clears the search: "   " becomes null, while " race " becomes "race".
        _viewModel.SearchText = text.Trim().Length == 0 ? null : text.Trim();
        await _viewModel.SearchCommand.ExecuteAsync(null);
        SetZone(Zone.Rows);
    }

    // ---- Back -----------------------------------------------------------

    private void OnBackTapped(object sender, TappedEventArgs e) => Leave();

    private async void Leave()
    {
        if (_leaving)
        {
            return;
        }

        // The flag is set before the await, so a second back tap during navigation returns early;
        // if GoToAsync throws, the flag is cleared so back can be tried again.
        _leaving = true;
        try
        {
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception)
        {
            // Something may have navigated away in the meantime.
            _leaving = false;
        }
    }
}
