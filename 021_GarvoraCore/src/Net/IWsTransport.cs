/*
 * Abstracts opening a WebSocket connection to a URI, returning an IWsConnection for text messages.
 */
namespace Garvora.Core.Net;

public interface IWsTransport
{
    Task<IWsConnection> ConnectAsync(Uri uri, CancellationToken ct);
}
