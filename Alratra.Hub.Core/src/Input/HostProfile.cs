namespace Alratra.Hub.Core.Input
{
    /// <summary>The signed-in host account sent to games in the hello message.</summary>
    public sealed record HostProfile(string Id, string UserName, string Name);
}
