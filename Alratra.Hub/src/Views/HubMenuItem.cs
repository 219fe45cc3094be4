namespace Alratra.Hub.Views;

/// <summary>
/// The small contract a native menu button needs.
/// </summary>
public sealed record HubMenuItem(string Label, string? Detail = null, bool IsDestructive = false, bool IsEnabled = true);
