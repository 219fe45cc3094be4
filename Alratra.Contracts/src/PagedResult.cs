namespace Alratra.Contracts.Api;

/// <summary>
/// One page of a listing; Total counts every match, not only the items on this page.
/// </summary>
public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Page, int PageSize, int Total);
