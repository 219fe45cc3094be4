/*
 * Holds account identity and server details; Name uses DisplayName unless blank, then UserName,
 * and stays out of JSON.
 */
using System.Text.Json.Serialization;

namespace Alratra.Hub.Core.Profiles;

public sealed record PlayerProfile(
    Guid AccountId,
    string UserName,
    string DisplayName,
    string Email,
    string ServerUrl,
    DateTimeOffset CreatedAt)
{
    [JsonIgnore]
    public string Name => string.IsNullOrWhiteSpace(DisplayName) ? UserName : DisplayName;
}
