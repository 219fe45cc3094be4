using System.Net;

namespace Alratra.Hub.Core.Store;

/// <summary>
/// A marketplace call that failed: the message is fit to show, <see cref="Status"/> is the HTTP
/// status where one was received and <see cref="Details"/> lists the marketplace's reasons.
/// </summary>
public sealed class MarketplaceException : Exception
{
    public MarketplaceException(string message, HttpStatusCode? status = null, IReadOnlyList<string>? details = null)
        : base(message)
    {
        Status = status;
        Details = details ?? Array.Empty<string>();
    }

    public HttpStatusCode? Status { get; }

    public IReadOnlyList<string> Details { get; }
}
