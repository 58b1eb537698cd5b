/*
 * Wraps a connected TcpClient as a message link in which each frame travels as a 4-byte big-endian
 * length followed by its payload. A one-slot semaphore serializes writers so concurrent SendAsync
 * calls never interleave bytes. Close fires a shared cancellation source, which releases pending
 * sends and reads. A failed send closes the link and throws LanException("closed"), while a
 * receive that fails, times out or sees a bad length returns null instead.
 */
namespace Garvora.Sync;

using System.Buffers.Binary;
using System.Net.Sockets;

/// <summary>長さ前置4 byte big-endianのTCPリンク。送信は単一の writer で直列化する。</summary>
public sealed class TcpLanLink : ILanLink
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly int _readTimeoutMs;
    /// <summary>
    /// Holds 0 while open and 1 once Close has begun; it is swapped atomically so teardown runs
    /// once.
    /// </summary>
    private int _closing;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _closed = new();

    public TcpLanLink(TcpClient client, int readTimeoutMs = 12_000)
    {
        _client = client;
        _readTimeoutMs = readTimeoutMs;
        // Disables Nagle batching so small frames are sent at once rather than held back to
        // coalesce.
        client.NoDelay = true;
        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        _stream = client.GetStream();

        var ep = client.Client.RemoteEndPoint as System.Net.IPEndPoint;
        // An IPv4 peer accepted on a dual-mode socket shows up as ::ffff:a.b.c.d, so it is mapped
        // back so that Remote reads as plain IPv4.
        var host = ep?.Address.IsIPv4MappedToIPv6 == true ? ep.Address.MapToIPv4() : ep?.Address;
        Remote = ep is null ? "?" : $"{host}:{ep.Port}";
    }

    public string Remote { get; }

    public async Task SendAsync(byte[] frame)
    {
        if (frame.Length > TcpLanNetwork.MaxFrame)
            throw new LanException("frame_too_large", frame.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // For a 10-byte frame this gives a 14-byte buffer with header 00 00 00 0A and the payload
        // from offset 4, so each frame goes out in one write.
        var buf = new byte[4 + frame.Length];
        BinaryPrimitives.WriteInt32BigEndian(buf, frame.Length);
        frame.CopyTo(buf, 4);

        try
        {
            // Waiting on the close token means Close frees senders queued here instead of leaving
            // them blocked.
            await _writeLock.WaitAsync(_closed.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) { throw new LanException("closed", null, ex); }
        try
        {
            await _stream.WriteAsync(buf, _closed.Token).ConfigureAwait(false);
            await _stream.FlushAsync(_closed.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
            // A partial write would break the length framing for every later frame, so the link is
            // shut down.
            Close();
            throw new LanException("closed", null, ex);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>1フレーム読む。閉じた・タイムアウト・切断のときは null を返す。</summary>
    public async Task<byte[]?> ReceiveAsync()
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        // One deadline (12 000 ms by default) covers both header and body, so an idle peer also
        // ends in null.
        cts.CancelAfter(_readTimeoutMs);
        try
        {
            var hdr = new byte[4];
            await _stream.ReadExactlyAsync(hdr, cts.Token).ConfigureAwait(false);
            var len = BinaryPrimitives.ReadInt32BigEndian(hdr);
            // The bytes after an out-of-range length can't be split into frames, so the link is
            // closed before anything is allocated.
            if (len < 0 || len > TcpLanNetwork.MaxFrame)
            {
                Close();
                return null;
            }
            var frame = new byte[len];
            await _stream.ReadExactlyAsync(frame, cts.Token).ConfigureAwait(false);
            return frame;
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException)
        {
            return null; // 閉じた / タイムアウト
        }
    }

    public void Close()
    {
        // Only the first caller gets past this line, and repeated Close calls return at once.
        if (Interlocked.Exchange(ref _closing, 1) != 0) return;
        // Cancelling first wakes pending reads and writes before the socket is torn down.
        try { _closed.Cancel(); } catch (ObjectDisposedException) { }
        try { _client.Client?.Shutdown(SocketShutdown.Both); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
        _client.Dispose();
    }
}
