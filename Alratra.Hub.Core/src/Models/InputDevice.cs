/*
 * Names the four kinds of device that input can come from.
 */
namespace Alratra.Hub.Core.Models;

public enum InputDevice
{
    Touch,
    Controller,
    Mouse,
    Keyboard,
}
