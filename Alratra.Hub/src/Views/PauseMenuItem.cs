/*
 * Lists the four pause menu entries, in declaration order.
 */
namespace Alratra.Hub.Views;

public enum PauseMenuItem
{
    Resume,
    ReassignControllers,
    ReloadGame,
    ExitGame
}
