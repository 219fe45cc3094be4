// Stands in for Windows.Media.Core.MediaSource: holds the address of the media it was made from.
namespace Windows.Media.Core;

public sealed class MediaSource
{
    private MediaSource(Uri uri) => Uri = uri;

    public Uri Uri { get; }

    public static MediaSource CreateFromUri(Uri uri) => new(uri);
}
