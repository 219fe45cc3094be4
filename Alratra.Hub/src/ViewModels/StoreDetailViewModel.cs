/*
 * Turns a GameDetailDto into the state of the store detail screen. Apply sorts the detail's URLs
 * into an intro video, the other videos and the screenshots. It fills Media in that order and sets
 * the text fields. CurrentMedia holds the selected item, and its change hook moves each item's
 * IsCurrent flag to follow the selection. MoveMedia and FocusMedia then step through and highlight
 * that same list. MediaCount is set after Media is filled so that bindings on HasMedia and
 * MediaCaption refresh, and Screenshots is announced by hand because it is computed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Alratra.Contracts.Api;

namespace Alratra.Hub.ViewModels;

public sealed partial class StoreMediaItem(string url, bool isVideo, bool isIntro, string? thumbnail) : ObservableObject
{
    public string Url { get; } = url;
    public bool IsVideo { get; } = isVideo;
    public bool IsIntro { get; } = isIntro;

    // A video's own URL is not a picture, so videos use the thumbnail they are given.
    public string? Thumbnail { get; } = isVideo ? thumbnail : url;

    /// <summary>
    /// An intro item is also a video, but the intro check comes first, so it is captioned "INTRO".
    /// </summary>
    public string? Caption => IsIntro ? "INTRO" : IsVideo ? "VIDEO" : null;
    public bool HasCaption => Caption is not null;

    [ObservableProperty] public partial bool IsCurrent { get; set; }
    [ObservableProperty] public partial bool IsFocused { get; set; }
}

public sealed partial class StoreDetailViewModel : ObservableObject
{
    private static readonly string[] VideoExtensions = [".mp4", ".webm", ".m4v", ".mov"];

    /// <summary>
    /// These are placeholders shown until Apply runs: "—" for languages, "Any" for orientation, and
    /// no media. IsLoading starts as true.
    /// </summary>
    public StoreDetailViewModel(StoreGameViewModel game)
    {
        Game = game;
        Media = new ObservableCollection<StoreMediaItem>();
        Similar = new StoreRow("More like this", string.Empty, false);
        Languages = "—";
        Orientation = "Any";
        IsLoading = true;
    }

    public StoreGameViewModel Game { get; }
    public ObservableCollection<StoreMediaItem> Media { get; }
    public StoreRow Similar { get; }

    /// <summary>
    /// Media gives no change notice to the caption. Only a new MediaCount value makes HasMedia and
    /// MediaCaption refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMedia), nameof(MediaCaption))]
    public partial int MediaCount { get; set; }

    public bool HasMedia => MediaCount > 0;

    // "2 videos  ·  8 screenshots", counted from the media itself.
    public string MediaCaption
    {
        get
        {
            // Intro items count as videos here. With no items, both parts are skipped and the
            // result is an empty string.
            var videos = Media.Count(m => m.IsVideo);
            var shots = Media.Count - videos;

            var parts = new List<string>();
            if (videos > 0)
                parts.Add(videos == 1 ? "1 video" : $"{videos} videos");
            if (shots > 0)
                parts.Add(shots == 1 ? "1 screenshot" : $"{shots} screenshots");
            return string.Join("  ·  ", parts);
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasIntroVideo))]
    public partial string? IntroVideoUrl { get; set; }

    public bool HasIntroVideo => !string.IsNullOrWhiteSpace(IntroVideoUrl);

    // The media the detail view is focused on — a screenshot or a video.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentImage), nameof(CurrentVideo), nameof(IsCurrentVideo))]
    public partial StoreMediaItem? CurrentMedia { get; set; }

    partial void OnCurrentMediaChanged(StoreMediaItem? oldValue, StoreMediaItem? newValue)
    {
        if (oldValue is not null)
            oldValue.IsCurrent = false;
        if (newValue is not null)
            newValue.IsCurrent = true;
    }

    /// <summary>
    /// A screenshot's thumbnail is its own URL, and a video's is the cover given in Apply. With
    /// nothing selected, the cover itself is shown.
    /// </summary>
    public string? CurrentImage => CurrentMedia?.Thumbnail ?? Game.CoverUrl;
    public string? CurrentVideo => CurrentMedia is { IsVideo: true } m ? m.Url : null;
    public bool IsCurrentVideo => CurrentMedia?.IsVideo == true;

    public IEnumerable<string> Screenshots =>
        Media.Where(m => !m.IsVideo).Select(m => m.Url);

    [ObservableProperty] public partial string Languages { get; set; }
    [ObservableProperty] public partial string Orientation { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWebsite))]
    public partial string? Website { get; set; }

    public bool HasWebsite => !string.IsNullOrWhiteSpace(Website);

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    public bool HasSimilar => Similar.Items.Count > 0;

    /// <summary>Steps the focus through the media, left (-1) or right (+1), stopping at the ends.</summary>
    public bool MoveMedia(int delta)
    {
        if (Media.Count == 0) return false;

        // For example, with 3 items and the current one at index 2, a delta of +1 clamps to 2,
        // finds the same item and returns false. With no current item, any delta selects index 0.
        var index = CurrentMedia == null
            ? 0
            : Math.Clamp(Media.IndexOf(CurrentMedia) + delta, 0, Media.Count - 1);

        if (ReferenceEquals(Media[index], CurrentMedia)) return false;
        CurrentMedia = Media[index];
        return true;
    }

    /// <summary>Gives the focused media the media-row's focus ring — and takes it back.</summary>
    public void FocusMedia(bool focused)
    {
        // Every item is written. False clears the ring from all of them, and true leaves it only
        // on the current item.
        foreach (var item in Media)
            item.IsFocused = focused && ReferenceEquals(item, CurrentMedia);
    }

    public void Apply(GameDetailDto detail)
    {
        // The videos from `videos`, followed by any video URLs listed among `screenshots`.
        var videos = (detail.VideoUrls ?? [])
            .Concat(detail.ScreenshotUrls.Where(IsVideoUrl))
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The intro is the manifest's own pick. Otherwise, the one file the publisher named
        // intro — left in place, it would also be played a second time below.
        var intro = !string.IsNullOrWhiteSpace(detail.IntroVideoUrl)
            ? detail.IntroVideoUrl
            : videos.FirstOrDefault(u => FileName(u).Contains("intro", StringComparison.OrdinalIgnoreCase));

        // Every case-insensitive match is removed, so the intro appears only once, at the front.
        if (intro != null)
            videos.RemoveAll(u => string.Equals(u, intro, StringComparison.OrdinalIgnoreCase));

        // The list is cleared and rebuilt, so calling Apply again replaces the earlier media
        // rather than adding to it.
        Media.Clear();

        // Intro video first.
        if (intro is not null)
            Media.Add(new StoreMediaItem(intro, isVideo: true, isIntro: true, thumbnail: Game.CoverUrl));

        foreach (var video in videos)
            Media.Add(new StoreMediaItem(video, isVideo: true, isIntro: false, thumbnail: Game.CoverUrl));

        // Screenshots keep the order they arrive in and are not de-duplicated.
        foreach (var screenshot in detail.ScreenshotUrls.Where(u => !IsVideoUrl(u)))
            Media.Add(new StoreMediaItem(screenshot, isVideo: false, isIntro: false, thumbnail: null));

        IntroVideoUrl = intro;

        // The first item, which is the intro when there is one, becomes current and gets
        // IsCurrent. An empty list leaves null, and the view falls back to the cover.
        CurrentMedia = Media.FirstOrDefault();
        MediaCount = Media.Count;
        OnPropertyChanged(nameof(Screenshots));

        // Each code is passed through DisplayLanguage and joined with ", ". An empty array shows
        // "—".
        Languages = detail.Languages.Length == 0
            ? "—" : string.Join(", ", detail.Languages.Select(DisplayLanguage));
        // The check for "any" is exact and case-sensitive, so "Any" or "ANY" goes to Capitalize.
        Orientation = string.IsNullOrWhiteSpace(detail.Orientation) || detail.Orientation == "any"
            ? "Any" : StoreGameViewModel.Capitalize(detail.Orientation);
        Website = detail.DeveloperWebsite;
    }

    private static bool IsVideoUrl(string url) =>
        VideoExtensions.Contains(Path.GetExtension(FileName(url)), StringComparer.OrdinalIgnoreCase);

    private static string FileName(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // A relative reference: drop any query or fragment before taking the name.
            return Path.GetFileName(url.Split(['?', '#'])[0]);
        }

        // An absolute URI's AbsolutePath excludes the query and fragment, so only the path's last
        // segment is returned.
        return Path.GetFileName(uri.AbsolutePath);
    }

    private static string DisplayLanguage(string code)
    {
        try
        {
            // A code the runtime does not recognise throws CultureNotFoundException, and the catch
            // below falls back to showing the raw code.
            var native = System.Globalization.CultureInfo.GetCultureInfo(code).NativeName;
            return string.IsNullOrEmpty(native)
                ? code : StoreGameViewModel.Capitalize(native);
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return code;
        }
    }
}
