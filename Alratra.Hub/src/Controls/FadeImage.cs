using Microsoft.Maui.Controls;

namespace Alratra.Hub.Controls;

/// <summary>An <see cref="Image"/> that fades in once loading has finished, and is reset to
/// transparent while a new source is fetched so stale pixels never flash during a swap.</summary>
public sealed class FadeImage : Image
{
    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName != IsLoadingProperty.PropertyName) return;
        // Cancels a running fade so a new load starts from transparent and a finished one fades
        // cleanly.
        this.CancelAnimations();
        if (IsLoading)
        {
            Opacity = 0;
            return;
        }
        // An image already fully shown is not faded again.
        if (Opacity < 1) _ = this.FadeToAsync(1, 220, Easing.CubicOut);
    }
}
