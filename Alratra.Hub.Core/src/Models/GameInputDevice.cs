using System;
using System.Collections.Generic;
using System.Linq;

namespace Alratra.Hub.Core.Models;

/// <summary>
/// One device a game accepts, together with whether it is mandatory.
/// </summary>
public sealed record GameInputDevice(InputDevice Device, bool IsRequired)
{
    /// <summary>
    /// The accepted devices in <see cref="InputDevice"/> order, each marked required or not.
    ///
    /// A device named in both lists is required: declaring it optional changes nothing. A manifest that repeated
    /// the same device would otherwise be presented twice.
    /// </summary>
    public static IReadOnlyList<GameInputDevice> FromManifest(GameManifest manifest)
    {
        // A manifest with a requirements block takes precedence, so the inputs block is read only
        // when requirements is absent.
        var requirements = manifest.Requirements ?? manifest.Inputs;
        if (requirements is null)
        {
            return [];
        }

        var required = Parse(requirements.Required).ToHashSet();
        // Removing required devices here is what keeps a device named in both lists from appearing
        // twice.
        var optional = Parse(requirements.Optional).Where(device => !required.Contains(device)).ToHashSet();

        var devices = new List<GameInputDevice>();
        // Enumerating the enum rather than the parsed sets fixes the output order regardless of
        // manifest order, with all required devices ahead of all optional ones.
        devices.AddRange(Enum.GetValues<InputDevice>().Where(required.Contains).Select(device => new GameInputDevice(device, true)));
        devices.AddRange(Enum.GetValues<InputDevice>().Where(optional.Contains).Select(device => new GameInputDevice(device, false)));

        return devices.AsReadOnly();
    }

    /// <summary>
    /// Names the host does not recognise are dropped rather than rejected, so a manifest written against a newer
    /// host still describes the devices this one understands.
    /// </summary>
    private static IEnumerable<InputDevice> Parse(string[] names)
    {
        foreach (var name in names ?? [])
        {
            // Matching is case- and whitespace-insensitive, so " GamePad " counts as a controller;
            // a null entry matches no case and is dropped.
            switch (name?.Trim().ToLowerInvariant())
            {
                case "touch":
                    yield return InputDevice.Touch;
                    break;
                case "controller" or "gamepad":
                    yield return InputDevice.Controller;
                    break;
                case "mouse":
                    yield return InputDevice.Mouse;
                    break;
                case "keyboard":
                    yield return InputDevice.Keyboard;
                    break;
            }
        }
    }
}
