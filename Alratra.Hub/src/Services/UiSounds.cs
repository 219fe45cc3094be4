/*
 * Plays short interface sounds through Windows MediaPlayer, subject to a stored on/off preference.
 * PreloadAsync copies each packaged wav into the cache folder and builds a small pool of players
 * for each sound. Play takes the next player in that pool in turn and rewinds it, so rapid repeats
 * overlap instead of cutting each other off. A sound that has not loaded yet, or failed to load,
 * plays nothing.
 */
using Windows.Media.Core;
using Windows.Media.Playback;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Storage = Microsoft.Maui.Storage;

namespace Alratra.Hub.Services;

// Launcher sounds, a blip for moving around, a chime to open or start something.
// Preloaded once so playback responds instantly.
public static class UiSounds
{
    /// <summary>
    /// With three players, a fourth play of the same sound restarts the player used three plays
    /// earlier.
    /// </summary>
    private const int Voices = 3;   // simultaneous plays per sound
    private const string EnabledKey = "ui-sounds-enabled";
    /// <summary>
    /// Next is the index of the player to use next; access is locked because loading runs
    /// asynchronously while Play can be called meanwhile.
    /// </summary>
    private static readonly Dictionary<UiSound, (MediaPlayer[] Players, int Next)> Loaded = [];
    private static readonly UiSound[] All = Enum.GetValues<UiSound>();
    private static Task _loading;
    private static long _lastBump;

    public static bool IsEnabled
    {
        // Defaults to enabled when the preference was never written.
        get => Preferences.Default.Get(EnabledKey, true);
        set => Preferences.Default.Set(EnabledKey, value);
    }

    // Loads every sound once; later calls share the same load.
    public static Task PreloadAsync() => _loading ??= LoadAllAsync();

    public static void Play(UiSound sound)
    {
        if (!IsEnabled)
            return;
        try
        {
            PlatformPlay(sound);
        }
        catch (Exception)
        {
            // A sound is never worth surfacing, the app works without one.
        }
    }

    public static bool Dispatch(Func<LauncherKey, bool> handler, LauncherKey key)
    {
        // The sound follows only a handled key, so ignored input stays silent.
        bool handled = handler(key);
        if (handled)
            Play(SoundFor(key));
        return handled;
    }

    public static void Bump()
    {
        long now = Environment.TickCount64;
        // Allows at most one bump per 350 ms: calls at 1000 and 1400 ms both play, while one at
        // 1200 ms is dropped without moving the timestamp.
        if (now - _lastBump < 350)
            return;
        _lastBump = now;
        Play(UiSound.Bump);
    }

    private static UiSound SoundFor(LauncherKey key) => key switch
    {
        LauncherKey.Activate => UiSound.Select,
        LauncherKey.Back => UiSound.Back,
        LauncherKey.Store or LauncherKey.Options => UiSound.Open,
        _ => UiSound.Move
    };

    private static async Task LoadAllAsync()
    {
        string folder = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "ui-sounds");
        Directory.CreateDirectory(folder);
        foreach (UiSound sound in All)
        {
            try
            {
                // The file name comes from the enum name, so UiSound.Bump reads sounds/bump.wav
                // from the package.
                string file = $"{sound.ToString().ToLowerInvariant()}.wav";
                string path = Path.Combine(folder, file);
                // Copied out of the package because each player is given a file Uri; File.Create
                // overwrites any earlier copy.
                await using (Stream source = await Storage.FileSystem.OpenAppPackageFileAsync($"sounds/{file}"))
                await using (FileStream target = File.Create(path))
                    await source.CopyToAsync(target);
                PlatformLoad(sound, path);
            }
            catch (Exception)
            {
                // A missing or unreadable file leaves the app silent on that sound.
            }
        }
    }

    private static void PlatformLoad(UiSound sound, string path)
    {
        var players = new MediaPlayer[Voices];
        for (int i = 0; i < Voices; i++)
        {
            players[i] = new MediaPlayer
            {
                AudioCategory = MediaPlayerAudioCategory.SoundEffects,
                AutoPlay = false,
                IsLoopingEnabled = false,
                Source = MediaSource.CreateFromUri(new Uri(path))
            };
            // Keeps the sounds out of the system media controls.
            players[i].CommandManager.IsEnabled = false;
        }
        // Replaces any earlier entry and starts the rotation at the first player.
        lock (Loaded)
            Loaded[sound] = (players, 0);
    }

    private static void PlatformPlay(UiSound sound)
    {
        MediaPlayer player;
        lock (Loaded)
        {
            if (!Loaded.TryGetValue(sound, out      (MediaPlayer[] Players, int Next) entry))
                return;
            player = entry.Players[entry.Next];
            Loaded[sound] = (entry.Players, (entry.Next + 1) % entry.Players.Length);
        }
        // Rewinds first so that a player that has already played starts again from the beginning.
        player.PlaybackSession.Position = TimeSpan.Zero;
        player.Play();
    }
}
