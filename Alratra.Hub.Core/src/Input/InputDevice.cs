namespace Alratra.Hub.Core.Input;

/// <summary>
/// One piece of hardware as a game sees it.
/// </summary>
public sealed record InputDevice(string Id, InputDeviceKind Kind, string Name, int Player);
