/*
 * Opens a ClientWebSocket with a 20-second keep-alive and wraps it in a connection object. If the
 * connect fails, the socket is disposed before the error is rethrown. A one-slot semaphore lets
 * only one send run at a time. Each receive gathers fragments until the end of the message and
 * decodes them as UTF-8, returning null on a close or a socket error. Disposal makes a close
 * attempt limited to two seconds, then releases the socket and the semaphore.
 */
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace Garvora.Core.Net;

/// <summary>ClientWebSocket を使った実装.</summary>
public sealed class ClientWebSocketTransport : IWsTransport
{
    public async Task<IWsConnection> ConnectAsync(Uri uri, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // The bare catch also covers cancellation, so a socket that fails to connect is disposed
        // on every failure path.
        try { await ws.ConnectAsync(uri, ct).ConfigureAwait(false); }
        catch { ws.Dispose(); throw; }
        return new Connection(ws);
    }

    private sealed class Connection : IWsConnection, IAsyncDisposable
    {
        private ClientWebSocket ws;
        private readonly SemaphoreSlim _send = new(1, 1);

        public Connection(ClientWebSocket ws) => this.ws = ws;

        /// <summary>
        /// This stays null until a close status has been received, for example after a receive
        /// fails with a socket error.
        /// </summary>
        public int? CloseCode => ws.CloseStatus is { } s ? (int)s : null;

        public async Task SendTextAsync(string text, CancellationToken ct)
        {
            // ClientWebSocket allows only one outstanding send, so concurrent callers such as the
            // ping loop and user sends wait here in turn.
            await _send.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            finally { _send.Release(); }
        }

        public async Task<string?> ReceiveTextAsync(CancellationToken ct)
        {
            // The buffer is allocated anew on each call. A 40 KB message takes three reads of
            // 16384, 16384 and 8192 bytes, all appended to ms.
            var buf = new byte[16 * 1024];
            using var ms = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r;
                // A WebSocketException becomes null, the same as a close frame, so the caller sees
                // both as the end of the connection. Cancellation still throws.
                try { r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false); }
                catch (WebSocketException) { return null; }
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buf, 0, r.Count);
                if (r.EndOfMessage) break;
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // The close is attempted only while the socket is open. The listed exceptions are
                // swallowed so that the Dispose calls are always reached.
                if (ws.State == WebSocketState.Open)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
            ws.Dispose();
            _send.Dispose();
        }
    }
}
