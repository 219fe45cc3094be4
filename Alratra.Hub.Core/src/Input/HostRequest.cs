namespace Alratra.Hub.Core.Input
{
    /// <summary>A validated command from the hosted web game (see <see cref="InputProtocol.ParseRequest"/>).</summary>
    public sealed record HostRequest(string Type, int Player = 0, int DurationMs = 0, double Strength = 0, int Id = 0, int Count = 0, TextInputRequest TextInput = null);
}
