/*
 * Immutable error payload with a message; Details defaults to null when omitted.
 */
namespace Alratra.Contracts.Api;
public sealed record ApiError(string Message, IReadOnlyList<string>? Details = null);
