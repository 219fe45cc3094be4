using Alratra.Contracts.Api;

namespace Alratra.Hub.Services;

/// <summary>
/// The marketplace catalog across navigation within a session. The Store tab is rebuilt on
/// every switch (Shell drops content a route declined to cache), and a complete catalog on a
/// slow connection can take a few seconds to page in, so re-fetching on each visit showed the
/// loading placeholder every time. The cached listing is shown first and replaced silently when
/// a re-fetch returns different content; <see cref="Snapshot.Signature"/> covers every rendered
/// field so a change that only bumps an update badge is not missed.
/// </summary>
public sealed class StoreCatalogCache
{
    private Snapshot? _snapshot;

    /// <summary>
    /// A snapshot for a different server is ignored, so switching servers never shows another
    /// server's catalog.
    /// </summary>
    public Snapshot? Get(string serverUrl) =>
        _snapshot is { } s && string.Equals(s.ServerUrl, serverUrl, StringComparison.OrdinalIgnoreCase) ? s : null;

    /// <summary>
    /// Only one snapshot is kept; setting one for a new server replaces the old one.
    /// </summary>
    public void Set(Snapshot snapshot) => _snapshot = snapshot;

    /// <summary>The three rails from one load; <see cref="All"/> backs search, category and
    /// genre filtering, which are then synchronous against it.</summary>
    public sealed record Snapshot(
        string ServerUrl,
        IReadOnlyList<GameSummaryDto> All,
        IReadOnlyList<GameSummaryDto> Newest,
        IReadOnlyList<GameSummaryDto> Popular)
    {
        /// <summary>
        /// Computed once at construction; ticks are UTC so the same publish time in different
        /// offsets compares equal.
        /// </summary>
        public string Signature { get; } = string.Join('\n', new[] { All, Newest, Popular }
            .Select(list => string.Join('|', list.Select(g => $"{g.PackageId}:{g.Version}:{g.Name}:{g.CoverUrl}:{g.DownloadCount}:{g.PublishedAt.UtcTicks}:{string.Join(',', g.Categories)}"))));
    }
}
