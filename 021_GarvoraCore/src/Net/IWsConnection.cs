namespace Garvora.Core.Net;

public interface IWsConnection : IAsyncDisposable
{
    Task SendTextAsync(string text, CancellationToken ct);
    /// <summary>
    /// After a failed receive, CloseCode tells a 4001 auth close apart from transport loss.
    /// </summary>
    Task<string> ReceiveTextAsync(CancellationToken ct);
    /// <summary>Close code received from the peer; null until a close frame (or an
    /// abort) is observed. The session uses it to treat 4001 as auth-terminal.</summary>
    int? CloseCode { get; }
}
