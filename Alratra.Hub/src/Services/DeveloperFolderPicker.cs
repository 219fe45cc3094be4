/*
 * Shows a Windows folder picker attached to the app's first MAUI window and returns the chosen
 * folder's path. Returns null when there is no native window or the user cancels.
 */
using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Alratra.Hub.Services;

/// <summary>
/// Desktop directory picker for Developer mode.
/// </summary>
public static class DeveloperFolderPicker
{
    public static async Task<string?> PickAsync()
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add("*");

        var nativeWindow = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (nativeWindow is null)
            return null;

        // A desktop app must tie the picker to a window handle before showing it.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(nativeWindow));

        var folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    }
}
