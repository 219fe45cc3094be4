namespace Alratra.Hub.Core.Input;

/// <summary>One normalised key event, with the modifiers that were held when it fired.</summary>
public sealed record KeyInput(string Code, string Key, bool IsDown, bool IsRepeat, KeyModifiers Modifiers);

/// <summary>A device appearing or disappearing mid-session, so a game can be told its input set has changed.</summary>
public sealed record DeviceChangedEventArgs(InputDevice Device, bool Connected);
