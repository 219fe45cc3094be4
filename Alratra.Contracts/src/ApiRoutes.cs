namespace Alratra.Contracts.Api;

/// <summary>Shared route constants for the Store HTTP API.</summary>
public static class ApiRoutes
{
    /// <summary>
    /// Every Store API path begins with this prefix, so changing it changes all client-facing URLs
    /// together.
    /// </summary>
    public const string Prefix = "/api/v1";
}
