/*
 * Keeps a game store page in step with its view models by reacting to property changes on the
 * store view model and on the open detail. Those changes drive scrolling to the focused item,
 * choosing the backdrop image, switching the video players and resizing the layout to the page
 * size. The `_zone` field records where focus is, and most methods branch on it to decide which
 * game is focused and where to scroll. When the detail changes, its handlers move from the old
 * detail to the new one, slideshow state resets and the detail view is shown or hidden with
 * animations. Automatic slide and spotlight changes wait on the `_lastSlide` and `_lastInput`
 * timestamps, so they only happen while input is idle.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Media;
using Alratra.Hub.ViewModels;
using Alratra.Contracts;
using System.Linq;

namespace Alratra.Hub.Views;

public partial class StorePage : ContentPage
{
  /// <summary>
  /// Maps the focus zone to the game under focus. TopBar, Filters and any other zone give null, so
  /// callers must fall back to another game.
  /// </summary>
  private StoreGameViewModel? FocusedGame() => _zone switch
  {
    Zone.Spotlight => _viewModel.SpotlightGame,
    Zone.Rows => _viewModel.SelectedGame,
    Zone.DetailAction or Zone.DetailMedia => _viewModel.Detail?.Game,
    Zone.DetailSimilar => _viewModel.SelectedSimilar?.Game,
    _ => null
  };

  /// <summary>
  /// Each scroll request starts without being awaited, and any exception thrown while starting one
  /// is discarded here.
  /// </summary>
  private void ScrollToFocus()
  {
    try
    {
      switch (_zone)
      {
        case Zone.TopBar or Zone.Spotlight or Zone.Filters:
          ContentScroller.ScrollToAsync(0, 0, true);
          break;

        // In the Rows zone with no selected tile, no case matches and nothing scrolls.
        case Zone.Rows when _viewModel.SelectedTile is { } tile:
          ScrollIntoView(tile);
          break;

        case Zone.DetailAction:
          DetailScroller.ScrollToAsync(0, 0, true);
          break;

        // Brings the media section to the top of the detail scroller, then scrolls the horizontal
        // media strip to the current item's card, found by its index in `Detail.Media`.
        case Zone.DetailMedia when _viewModel.Detail?.CurrentMedia is { } media:
          DetailScroller.ScrollToAsync(MediaSection, ScrollToPosition.Start, true);
          ScrollCardIntoView(MediaScroller, MediaHost, _viewModel.Detail.Media.IndexOf(media));
          break;

        case Zone.DetailSimilar when _viewModel.SelectedSimilar is { } similar:
          DetailScroller.ScrollToAsync(SimilarSection, ScrollToPosition.End, true);
          ScrollCardIntoView(SimilarScroller, SimilarHost, _viewModel.Detail.Similar.Items.IndexOf(similar));
          break;
      }
    }
    catch (Exception) { }
  }

  /// <summary>
  /// Relies on `RowsHost` children being in the same order as `_viewModel.Rows`, so a row's model
  /// index is also its child index. A missing row, an out-of-range index or a child that is not a
  /// Layout stops the scroll.
  /// </summary>
  private void ScrollIntoView(StoreTile tile)
  {
    int rowIndex = _viewModel.Rows.IndexOf(tile.Row);
    if (rowIndex < 0 || rowIndex >= RowsHost.Children.Count ||
        RowsHost.Children[rowIndex] is not Layout row)
      return;

    // On Discover every row snaps to the top of the viewport. On other tabs the first row scrolls
    // the page to its very top, and later rows are only made visible.
    var alignment = _viewModel.Tab == StoreTab.Discover ? ScrollToPosition.Start : ScrollToPosition.MakeVisible;
    if (rowIndex == 0 && _viewModel.Tab != StoreTab.Discover)
      ContentScroller.ScrollToAsync(0, 0, true);
    else
      ContentScroller.ScrollToAsync(row, alignment, true);

    // The row's shelf is its first ScrollView child whose content is a Layout of cards. If there
    // is none, only the vertical scroll happens.
    if (row.Children.OfType<ScrollView>().FirstOrDefault() is not { Content: Layout cards } shelf)
      return;
    ScrollCardIntoView(shelf, cards, tile.Row.Items.IndexOf(tile));
  }

  /// <summary>
  /// An index of -1 (item not found) or one past the card count is ignored.
  /// </summary>
  private static void ScrollCardIntoView(ScrollView shelf, Layout cards, int index)
  {
    if (index >= 0 && index < cards.Children.Count && cards.Children[index] is Element card)
      shelf.ScrollToAsync(card, ScrollToPosition.MakeVisible, true);
  }

  private void UpdateBackdrop()
  {
    // Prefers the open detail's game, then the focused game, then the tab's default game. If all
    // are null, the backdrop is left unchanged.
    var game = _viewModel.Detail?.Game ?? FocusedGame() ?? (_viewModel.IsDiscoverTab ? _viewModel.SpotlightGame : _viewModel.SelectedGame);
    if (game == null) return;

    string? url = game.CoverUrl;

    // With a detail open, a focused still image in the media zone wins. Otherwise, when there is
    // no intro video and the slideshow has started (`_slide` is not -1), the screenshots cycle by
    // modulo. For example, with 3 screenshots and `_slide` at 4, screenshot 1 is used.
    if (_viewModel.Detail is { } detail)
    {
      var screenshots = detail.Screenshots.ToList();

      if (_zone == Zone.DetailMedia && detail.CurrentMedia is { IsVideo: false } media)
        url = media.Url;
      else if (!detail.HasIntroVideo && _slide >= 0 && screenshots.Count > 0)
        url = screenshots[_slide % screenshots.Count];
    }

    // A null url passes a null image source along with the url.
    Backdrop.ShowAsync(url == null ? null : ImageSource.FromUri(new Uri(url)), url);
  }

  private void RenderVideo()
  {
    // While the page is not visible, the detail is treated as null, so both players get no video.
    var detail = _visible ? _viewModel.Detail : null;
    string? url = _zone == Zone.DetailMedia ? detail?.CurrentVideo : null;
    IntroVideo.Url = detail?.IntroVideoUrl;
    // The intro video plays only when no stage video is chosen, and a stage video is only chosen
    // in the media zone.
    IntroVideo.IsPlaying = url == null;
    StageVideo.Url = url;
    IntroVideo.IsVisible = !string.IsNullOrWhiteSpace(IntroVideo.Url);
    StageVideo.IsVisible = !string.IsNullOrWhiteSpace(url);
  }

  private void AdvanceSlides()
  {
    if (_viewModel.Detail is not { } detail) return;
    // Slides advance only on the action zone of a detail with screenshots and no intro video. A
    // full SlideInterval must pass since both the last slide and the last input.
    if (detail.HasIntroVideo || !detail.HasMedia || _zone != Zone.DetailAction
        || !detail.Screenshots.Any())
      return;
    if (DateTime.UtcNow - _lastSlide < SlideInterval || DateTime.UtcNow - _lastInput < SlideInterval)
      return;

    _lastSlide = DateTime.UtcNow;
    // The first advance after a detail opens moves `_slide` from -1 to 0, which shows the first
    // screenshot.
    _slide++;
    UpdateBackdrop();
  }

  private void UpdateDetailLayout()
  {
    if (DetailScroller.Height <= 0 || DetailScroller.Width <= 0)
      return;

    // Below 560 of height, the hero shrinks to its content and the info aligns to the top.
    // Otherwise the hero fills the scroller less 64, with a floor of 440.
    bool stacked = DetailScroller.Height < 560;
    DetailHero.MinimumHeightRequest = stacked ? 0 : 440;
    DetailHero.HeightRequest = stacked ? -1 : Math.Max(440, DetailScroller.Height - 64);
    DetailInfo.VerticalOptions = DetailPanel.VerticalOptions = stacked ? LayoutOptions.Start : LayoutOptions.End;
    // The media stage is 16:9, sized to fit the height less 190, capped at the width less 80, with
    // a floor of 320. For a 1280x720 scroller, (720-190)*16/9 ≈ 942 is less than 1200, giving
    // about 942x530.
    double width = Math.Max(320, Math.Min(DetailScroller.Width - 80, (DetailScroller.Height - 190) * 16.0 / 9));
    MediaStage.WidthRequest = MediaStagePlaceholder.WidthRequest = width;
    MediaStage.HeightRequest = MediaStagePlaceholder.HeightRequest = width * 9.0 / 16;
  }

  private void OnDetailGamePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    // Only an ActionLabel change matters here, and the legend redraw is queued on the page's
    // dispatcher.
    if (e.PropertyName == nameof(StoreGameViewModel.ActionLabel))
      Dispatcher.Dispatch(RenderLegend);
  }

  private void OnDetailPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    try
    {
      switch (e.PropertyName)
      {
        case nameof(StoreDetailViewModel.CurrentMedia):
          // The strip scrolls only when media has focus, and FocusMedia is told whether it has.
          if (_zone == Zone.DetailMedia) ScrollToFocus();
          _viewModel.Detail?.FocusMedia(_zone == Zone.DetailMedia);
          UpdateBackdrop();
          RenderVideo();
          break;
        case nameof(StoreDetailViewModel.IsLoading):
          Pulse(MediaPlaceholder, _viewModel.Detail?.IsLoading ?? false);
          break;
        case nameof(StoreDetailViewModel.IntroVideoUrl):
        case nameof(StoreDetailViewModel.MediaCount):
          UpdateBackdrop();
          RenderVideo();
          RenderLegend();
          break;
      }
    }
    catch (Exception) { }
  }

  private void UpdateSpotlightHeight()
  {
    if (ContentScroller.Height > 0)
      SpotlightView.HeightRequest = PlaceholderHero.HeightRequest = Math.Max(420, ContentScroller.Height - 92);
  }

  private void UpdateGridColumns()
  {
    if (Width <= 0) return;
    // Adding one spacing to the usable width accounts for n cards having only n-1 gaps, so
    // n*(CardWidth+CardSpacing)-CardSpacing fits in Width-80. The grid never drops below 2
    // columns.
    double usable = Width - 80 + CardSpacing;
    _viewModel.GridColumns = Math.Max(2, (int)(usable / (CardWidth + CardSpacing)));
  }

  private void UpdateTopBar()
  {
    if (Width <= 0) return;
    // Below 1100 width, the search box narrows and the account name hides.
    bool compact = Width < 1100;
    SearchButton.WidthRequest = compact ? 190 : 290;
    AccountName.IsVisible = !compact;
    AccountButton.Padding = compact ? new Thickness(4, 0) : new Thickness(4, 0, 16, 0);
  }

  private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    try
    {
      switch (e.PropertyName)
      {
        // A tile change is acted on only while focus is in the rows.
        case nameof(StoreViewModel.SelectedTile)
             when _viewModel.SelectedTile is { } tile && _zone == Zone.Rows:
          ScrollIntoView(tile);
          UpdateBackdrop();
          RenderLegend();
          break;
        case nameof(StoreViewModel.SelectedSimilar) when _zone == Zone.DetailSimilar:
          ScrollToFocus();
          UpdateBackdrop();
          RenderLegend();
          break;
        case nameof(StoreViewModel.CurrentSpotlight):
          ShowSpotlightAsync();
          // The backdrop follows the spotlight only while the spotlight, or the Discover top bar,
          // is what is on screen.
          if (_zone == Zone.Spotlight || (_viewModel.IsDiscoverTab && _zone == Zone.TopBar))
            UpdateBackdrop();
          RenderLegend();
          break;
        // Only the end of loading (IsLoading becoming false) is handled.
        case nameof(StoreViewModel.IsLoading) when !_viewModel.IsLoading:
          OnContentLoaded();
          break;
        case nameof(StoreViewModel.Tab):
          RenderTab();
          break;
        case nameof(StoreViewModel.IsPlaceholderVisible):
          RenderPlaceholder();
          break;
        case nameof(StoreViewModel.Detail):
          // Unsubscribes from the old detail before subscribing to the new one, so the old
          // detail's events stop reaching this page and handlers do not pile up.
          if (_detail != null)
          {
            _detail.PropertyChanged -= OnDetailPropertyChanged;
            _detail.Game.PropertyChanged -= OnDetailGamePropertyChanged;
          }

          _detail = _viewModel.Detail;
          if (_detail != null)
          {
            _detail.PropertyChanged += OnDetailPropertyChanged;
            _detail.Game.PropertyChanged += OnDetailGamePropertyChanged;
          }
          // -1 marks the slideshow as not started, and resetting `_lastSlide` makes the first
          // slide wait a full interval.
          _slide = -1;
          _lastSlide = DateTime.UtcNow;

          if (_viewModel.Detail == null)
          {
            if (DetailView.IsVisible) HideDetailAsync();
            Pulse(MediaPlaceholder, false);
            // Closing the detail returns focus to the zone held in `_frontZone`.
            SetZone(_frontZone);
          }
          else
          {
            // `wasOpen` tells ShowDetailAsync whether to run the full fade-in or only re-animate
            // the info panel when one detail replaces another.
            bool wasOpen = DetailView.IsVisible;
            DetailView.IsVisible = true;
            // Lays out the detail before its animations start, so the stage and hero sizes are
            // already set.
            UpdateDetailLayout();
            Pulse(MediaPlaceholder, _detail!.IsLoading);
            SetZone(Zone.DetailAction);
            ShowDetailAsync(wasOpen);
          }
          break;
      }
    }
    catch (Exception) { }
  }

  private void OnContentLoaded()
  {
    try
    {
      RenderTab();
      // Top-bar focus and an open detail are left alone.
      if (!_viewModel.IsDetailOpen && _zone != Zone.TopBar)
      {
        // The current zone is kept only after a first load, and only if it is still valid: rows
        // with a selection, or already the first content zone. Otherwise focus moves to the first
        // content zone.
        bool restored = _loadedOnce && (_zone == Zone.Rows && _viewModel.HasSelection || _zone == FirstContentZone());
        SetZone(restored ? _zone : FirstContentZone());
      }
      _loadedOnce = true;
    }
    catch (Exception) { }
  }

  private void OnTabShown(object? sender, EventArgs e)
  {
    try
    {
      RenderTab();
      SlideContentAsync();
      if (_zone == Zone.TopBar)
      {
        // A top bar index of 2 or below is replaced by the tab's numeric value.
        if (_topIndex <= 2) _topIndex = (int)_viewModel.Tab;
        RenderFocus();
        ContentScroller.ScrollToAsync(0, 0, false);
      }
      else if (!_viewModel.IsDetailOpen)
      {
        SetZone(FirstContentZone());
      }
    }
    catch (Exception) { }
  }

  private void RenderTab()
  {
    // Discover shows the spotlight when one exists and the placeholder hero otherwise.
    SpotlightView.IsVisible = _viewModel.IsDiscoverTab && _viewModel.HasSpotlight;
    FiltersView.IsVisible = _viewModel.IsBrowseTab;
    InstalledHeader.IsVisible = _viewModel.IsInstalledTab;
    PlaceholderHero.IsVisible = _viewModel.IsDiscoverTab && !_viewModel.HasSpotlight;
    HintTabs.IsVisible = true;
    UpdateSpotlightCounter();
    RenderDim();
  }

  private void BuildPlaceholderRows()
  {
    var skeleton = (Style)Resources["Skeleton"];

    // Builds PlaceholderShelves skeleton shelves of PlaceholderCards cards each. Shelf title
    // widths grow by 40 per shelf.
    for (int shelf = 0; shelf < PlaceholderShelves; shelf++)
    {
      var cards = new HorizontalStackLayout { Padding = new Thickness(40, 16, 40, 4), Spacing = CardSpacing };
      for (int card = 0; card < PlaceholderCards; card++)
      {
        cards.Add(new VerticalStackLayout
        {
          Spacing = 10,
          WidthRequest = CardWidth,
          Children =
          {
            Slab(CardWidth, 146, 14),
            new VerticalStackLayout
            {
              Padding = new Thickness(2, 0),
              Spacing = 6,
              Children = { Slab(150 + (card * 37) % 60, 14, 6), Slab(100, 11, 6) }
            }
          }
        });
      }

      PlaceholderRows.Add(new VerticalStackLayout
      {
        Children =
        {
          new HorizontalStackLayout
          {
            Padding = new Thickness(40, 30, 40, 0),
            Children = { Slab(180 + shelf * 40, 26, 8) }
          },
          cards
        }
      });
    }

    View Slab(double w, double h, double radius) => new Border
    {
      Style = skeleton,
      WidthRequest = w,
      HorizontalOptions = Math.Abs(w) < 1 ? LayoutOptions.Fill : LayoutOptions.Start,
      HeightRequest = h,
      StrokeShape = new RoundRectangle { CornerRadius = radius },
      StrokeThickness = 0
    };
  }

  private void RenderPlaceholder()
  {
    PlaceholderHero.IsVisible = _viewModel.IsDiscoverTab && !_viewModel.HasSpotlight;
    // Content fades in only when Pulse reports that it stopped a running pulse and the page is
    // visible.
    if (Pulse(PlaceholderView, _viewModel.IsPlaceholderVisible) && _visible)
    {
      ContentHost.CancelAnimations();
      ContentHost.Opacity = 0;
      ContentHost.FadeToAsync(1, 240, Easing.CubicOut);
    }
  }

  /// <summary>
  /// Returns true only when it stops a running pulse. Starting a pulse, or asking for the state it
  /// is already in, returns false and never stacks a second animation.
  /// </summary>
  private bool Pulse(VisualElement placeholder, bool on)
  {
    bool animating = placeholder.AnimationIsRunning(PulseAnimation);
    if (on && !animating)
    {
      // Each 1400 ms cycle takes the opacity from 1 to 0.45 and back. It repeats while both the
      // placeholder and the page are visible.
      new Animation
      {
        { 0, 0.5, new Animation(v => placeholder.Opacity = v, 1, 0.45, Easing.SinInOut) },
        { 0.5, 1, new Animation(v => placeholder.Opacity = v, 0.45, 1, Easing.SinInOut) }
      }.Commit(placeholder, PulseAnimation, 16, 1400, repeat: () => placeholder.IsVisible && _visible);
      return false;
    }
    if (!on && animating)
    {
      placeholder.AbortAnimation(PulseAnimation);
      placeholder.Opacity = 1;
      return true;
    }
    return false;
  }

  private Task SlideContentAsync()
  {
    // Cancels running animations first, so a repeated tab switch restarts from 24 to the right and
    // fully transparent.
    ContentHost.CancelAnimations();
    ContentHost.Opacity = 0;
    ContentHost.TranslationX = 24;
    return Task.WhenAll(
      ContentHost.FadeToAsync(1, 260, Easing.CubicOut),
      ContentHost.TranslateToAsync(0, 0, 300, Easing.CubicOut));
  }

  private Task ShowSpotlightAsync()
  {
    UpdateSpotlightCounter();
    SpotlightInfo.CancelAnimations();
    SpotlightInfo.Opacity = 0;
    SpotlightInfo.TranslationY = 14;
    return Task.WhenAll(
      SpotlightInfo.FadeToAsync(1, 380, Easing.CubicOut),
      SpotlightInfo.TranslateToAsync(0, 0, 420, Easing.CubicOut));
  }

  private void UpdateSpotlightCounter()
  {
    // The index is 1-based, or 0 with no current item. The count appears only when there is more
    // than one spotlight.
    int index = _viewModel.CurrentSpotlight is { } current ? _viewModel.Spotlight.IndexOf(current) + 1 : 0;
    SpotlightCounter.Text = _viewModel.Spotlight.Count > 1 ? $"FEATURED  {index} / {_viewModel.Spotlight.Count}" : "FEATURED";
  }

  private void AdvanceSpotlight()
  {
    // Rotates only on Discover with the spotlight or top bar focused, no detail open and the
    // keyboard overlay closed.
    if (_viewModel.IsDetailOpen || !_viewModel.IsDiscoverTab ||
        _zone is not (Zone.Spotlight or Zone.TopBar) || KeyboardOverlay.IsOpen)
      return;
    if (DateTime.UtcNow - _lastInput < SpotlightInterval)
      return;
    // Resetting `_lastInput` here makes the next rotation wait another full interval.
    _lastInput = DateTime.UtcNow;
    _viewModel.MoveSpotlight(1);
  }

  private void OpenDetail(StoreGameViewModel? game)
  {
    _viewModel.OpenDetail(game);
  }

  private async Task ShowDetailAsync(bool wasOpen)
  {
    DetailView.CancelAnimations();
    FrontLayer.CancelAnimations();
    DetailInfo.CancelAnimations();

    DetailView.IsVisible = true;
    DetailInfo.Opacity = 0;
    DetailInfo.TranslationY = 18;
    // A first open fades the detail in while fading the front layer out. Switching details only
    // re-animates the info panel.
    if (!wasOpen)
    {
      DetailView.Opacity = 0;
      var fade = DetailView.FadeToAsync(1, 260, Easing.CubicOut);
      var merge = FrontLayer.FadeToAsync(0, 200, Easing.CubicOut);
      var rise = DetailInfo.FadeToAsync(1, 420, Easing.CubicOut);
      var slide = DetailInfo.TranslateToAsync(0, 0, 460, Easing.CubicOut);
      await Task.WhenAll(fade, merge, rise, slide);
    }
    else
    {
      var rise = DetailInfo.FadeToAsync(1, 380, Easing.CubicOut);
      var slide = DetailInfo.TranslateToAsync(0, 0, 420, Easing.CubicOut);
      await Task.WhenAll(rise, slide);
    }
  }

  private void CloseDetail()
  {
    _viewModel.CloseDetail();
  }
}
