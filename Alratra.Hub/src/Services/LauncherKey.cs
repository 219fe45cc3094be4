/*
 * Declares the launcher's ten input keys and its five UI sound cues.
 */
namespace Alratra.Hub.Services;

public enum LauncherKey
{
    Left,
    Right,
    Up,
    Down,
    Activate,
    Back,
    Store,
    Options,
    PreviousTab,
    NextTab
}

public enum UiSound
{
    Move,
    Select,
    Back,
    Open,
    Bump
}
