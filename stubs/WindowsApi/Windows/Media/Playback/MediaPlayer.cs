// Stands in for Windows.Media.Playback.MediaPlayer: accepts a source and plays nothing audible;
// the run can read which source was played last and how often each player played.
using Windows.Media.Core;

namespace Windows.Media.Playback;

public sealed class MediaPlayer
{
    /// <summary>Run hook: the source of the last Play on any player.</summary>
    public static MediaSource? LastPlayed { get; private set; }

    public MediaPlayerAudioCategory AudioCategory { get; set; }
    public bool AutoPlay { get; set; } = true;
    public bool IsLoopingEnabled { get; set; }
    public MediaSource? Source { get; set; }
    public MediaPlaybackCommandManager CommandManager { get; } = new();
    public MediaPlaybackSession PlaybackSession { get; } = new();

    /// <summary>Run hook: how many times Play was called on this player.</summary>
    public int PlayCount { get; private set; }

    public void Play()
    {
        PlayCount++;
        LastPlayed = Source;
    }
}

public sealed class MediaPlaybackCommandManager
{
    public bool IsEnabled { get; set; } = true;
}

public sealed class MediaPlaybackSession
{
    public TimeSpan Position { get; set; }
}

public enum MediaPlayerAudioCategory
{
    Other = 0,
    SoundEffects = 5,
}
