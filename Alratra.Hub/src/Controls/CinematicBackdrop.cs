/*
 * Shows artwork behind other content using two stacked Image layers that take turns as front. Each
 * accepted ShowAsync makes the back layer the front, loads the new source into it and starts a
 * looping scale-and-pan drift. It then waits for loading and fades that layer in while the old one
 * fades out alongside. A version counter stops an older call still waiting on its image from
 * fading in after a newer call. Pause and Resume affect only the drift, whose direction flips with
 * each new artwork.
 */
using Microsoft.Maui.Controls;
using System.ComponentModel;

namespace Alratra.Hub.Controls;

/// <summary>Two stacked backdrop layers that cross-fade and drift slowly between artworks.</summary>
public sealed class CinematicBackdrop : Grid
{
    const string DriftAnimation = "CinematicDrift";
    const uint FadeInLength = 900;
    const uint FadeOutLength = 700;
    const uint DriftLength = 12000;
    const double ScaleFrom = 1.10;
    const double ScaleTo = 1.24;
    const double PanX = 0.04;
    const double PanY = 0.03;
    readonly Image[] _layers = [CreateLayer(), CreateLayer()];
    int _front;
    object? _key;
    /// <summary>
    /// Incremented by each accepted ShowAsync; a call compares its captured value after awaiting
    /// the image, so only the newest call fades in.
    /// </summary>
    int _version;
    /// <summary>
    /// Sign flipped before each new drift, so consecutive artworks pan in opposite directions.
    /// </summary>
    int _direction = 1;

    public CinematicBackdrop()
    {
        // Clipping matters because the drift scales layers up to 1.24 and pans them, which would
        // otherwise draw outside the backdrop's bounds.
        InputTransparent = true;
        IsClippedToBounds = true;
        foreach (var layer in _layers) Children.Add(layer);
    }

    /// <summary>Fades in a new artwork and fades out the previous one. Calls keyed by the same
    /// value are ignored, so page selection can be declared in markup without reloading.</summary>
    public async Task ShowAsync(ImageSource? source, object key)
    {
        // A repeated key returns before anything is cancelled, so the current fade and drift keep
        // running.
        if (Equals(key, _key)) return;
        _key = key;
        var version = ++_version;

        // The front index flips before any await, so a call arriving mid-load swaps again and
        // takes this call's incoming layer as its outgoing one.
        var outgoing = _layers[_front];
        var incoming = _layers[1 - _front];
        _front = 1 - _front;

        outgoing.CancelAnimations();
        incoming.CancelAnimations();
        incoming.AbortAnimation(DriftAnimation);
        // Not awaited, so the fade-out runs at the same time as the load and fade-in below.
        _ = FadeOutAsync(outgoing);

        // With no source, the incoming layer is emptied and left transparent, so only the fade-out
        // happens and the backdrop ends up blank.
        if (source is null)
        {
            incoming.Source = null;
            incoming.Opacity = 0;
            return;
        }

        // Raising the incoming layer lets its fade-in cover the outgoing layer rather than sit
        // behind it.
        incoming.ZIndex = 1;
        outgoing.ZIndex = 0;
        incoming.Opacity = 0;
        incoming.Source = source;
        _direction = -_direction;
        // Drift starts before loading ends, so the layer is already moving when it becomes
        // visible.
        StartDrift(incoming, _direction);
        await WaitForImageAsync(incoming);
        if (version != _version) return;
        await incoming.FadeToAsync(1, FadeInLength, Easing.CubicInOut);
    }

    public void Pause()
    {
        foreach (var layer in _layers) layer.AbortAnimation(DriftAnimation);
    }

    public void Resume()
    {
        var front = _layers[_front];
        // Restarts only a front layer that has artwork and is not drifting, so repeated calls do
        // not reset the cycle.
        if (front.Source is not null && !front.AnimationIsRunning(DriftAnimation))
            StartDrift(front, _direction);
    }

    async Task FadeOutAsync(Image layer)
    {
        await layer.FadeToAsync(0, FadeOutLength, Easing.CubicInOut);
        // A layer that became front again while it was fading keeps its drift.
        if (!ReferenceEquals(layer, _layers[_front])) layer.AbortAnimation(DriftAnimation);
    }

    static Image CreateLayer() => new()
    {
        Aspect = Aspect.AspectFill,
        InputTransparent = true,
        Opacity = 0,
        Scale = ScaleFrom,
        AnchorX = 0.5,
        AnchorY = 0.5
    };

    static void StartDrift(Image layer, int direction)
    {
        layer.AbortAnimation(DriftAnimation);
        var animation = new Animation(
            progress =>
            {
                // Maps progress 0 → 0, 0.5 → 1, 1 → 0, so scale runs 1.10 → 1.24 → 1.10; with
                // width 1000 and direction 1, TranslationX runs −40 → +40 → −40 and TranslationY
                // the opposite way by 30.
                var wave = (1 - Math.Cos(progress * 2 * Math.PI)) / 2;
                layer.Scale = ScaleFrom + (ScaleTo - ScaleFrom) * wave;
                layer.TranslationX = direction * PanX * Math.Max(0, layer.Width) * (2 * wave - 1);
                layer.TranslationY = -direction * PanY * Math.Max(0, layer.Height) * (2 * wave - 1);
            },
            0,
            1);
        // One cycle lasts DriftLength * 2 = 24000 ms, updated every 16 ms, repeating until aborted
        // by name.
        animation.Commit(layer, DriftAnimation, 16, DriftLength * 2, Easing.Linear,
            repeat: () => true);
    }

    static async Task WaitForImageAsync(Image image)
    {
        // Otherwise waits until IsLoading turns false or 1500 ms pass, whichever is first, so a
        // slow image still fades in; the handler is always detached.
        if (!image.IsLoading) return;
        var loaded = new TaskCompletionSource();
        PropertyChangedEventHandler changed = (_, e) =>
        {
            if (e.PropertyName is nameof(Image.IsLoading) && !image.IsLoading)
                loaded.TrySetResult();
        };
        image.PropertyChanged += changed;
        try
        {
            await Task.WhenAny(loaded.Task, Task.Delay(1500));
        }
        finally
        {
            image.PropertyChanged -= changed;
        }
    }
}
