using System.Net.Sockets;

namespace Garvora.Print.Transport;

/// <summary>
/// Raw TCP port 9100. The single highest-value transport: no classic-BT
/// API gap, no pairing dance, and the reachable path for the off-site
/// network printer. Retry rule is conservative on purpose — only a clean
/// <see cref="SendResult.NotReached"/> is safe to retry, because a partial
/// write may already have printed (ESC/POS has no idempotency marker).
/// </summary>
public sealed class TcpTransport : IPrinterTransport
{
    public const int Chunk = 4096;
    public const int DrainMs = 1200;

    private readonly string _host;
    private readonly int _port, _connectTimeoutMs, _ioTimeoutMs;
    public TcpTransport(string host, int port = 9100, int connectTimeoutMs = 4000, int ioTimeoutMs = 15000)
    {
        _host = host; _port = port; _connectTimeoutMs = connectTimeoutMs; _ioTimeoutMs = ioTimeoutMs;
    }

    public string Host => _host;
    public int Port => _port;

    public async Task<SendResult> SendAsync(byte[] bytes, CancellationToken ct = default)
    {
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        socket.NoDelay = true;                    // small status frame, don't buffer

        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(_connectTimeoutMs);
            await socket.ConnectAsync(_host, _port, connectCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException)
        {
            // Timeout/refused/unreachable: nothing left our stack → safe to fall back.
            ct.ThrowIfCancellationRequested();
            // An already-cancelled caller token rethrows above, so a timeout here is the connect
            // deadline rather than the caller cancelling.
            return new SendResult.NotReached(ex is OperationCanceledException ? "connect timed out" : ex.Message);
        }

        // Sent decides Broken versus NotReached, so it must count only what SendAsync reported as
        // accepted before any failure.
        var sent = 0;
        try
        {
            using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers the whole payload, not each chunk: a 15000 ms budget for a
            // 40960-byte job spans all ten 4096-byte chunks.
            writeCts.CancelAfter(_ioTimeoutMs);
            while (sent < bytes.Length)
            {
                var chunk = Math.Min(Chunk, bytes.Length - sent);
                // SendAsync may accept fewer bytes than offered, so the offset advances by the
                // returned count, not by chunk.
                sent += await socket.SendAsync(new ReadOnlyMemory<byte>(bytes, sent, chunk),
                                               SocketFlags.None, writeCts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException)
        {
            // Partially on the wire with no app-level ack (raw 9100) → retry unsafe.
            var reason = ex is OperationCanceledException ? "write timed out" : ex.Message;
            // With zero bytes accepted nothing reached the printer, so it is reported as retryable
            // like a connect failure.
            return sent > 0 ? new SendResult.Broken(reason, sent) : new SendResult.NotReached(reason);
        }

        // Advisory drain — bounded by DrainMs, tolerant of the peer closing or
        // never shutting down (GS DISCONNECT case). Never turns a sent job into
        // a failure: the ceiling of the guarantee is "bytes left our stack".
        try
        {
            var buf = new byte[256];
            using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            drainCts.CancelAfter(DrainMs);
            // Reading until the peer closes or DrainMs expires gives the printer time to take the
            // data before disposal closes the socket.
            while (await socket.ReceiveAsync(buf, drainCts.Token).ConfigureAwait(false) > 0) { }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException) { }

        return SendResult.Sent.Instance;  // bytes left our stack ≠ printed
    }

    /// <summary>Connect-only reachability probe (no bytes sent).</summary>
    public static async Task<bool> ProbeAsync(string host, int port, int timeoutMs = 1500, CancellationToken ct = default)
    {
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            await socket.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException)
        {
            // A caller cancellation also lands here and yields false instead of throwing, unlike
            // SendAsync.
            return false;
        }
    }
}
