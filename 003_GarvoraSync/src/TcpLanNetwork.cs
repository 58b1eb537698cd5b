/*
 * Provides the TCP transport. ListenAsync opens a listener on an OS-chosen port, dual-stack where
 * possible, and runs a background accept loop that wraps each connection in a TcpLanLink and hands
 * it to the callback on its own task. ConnectAsync dials out under a connect timeout. Both use one
 * network-wide cancellation source that Close fires while stopping the listener, which ends the
 * accept loop and aborts connects in progress. The advertised host comes from the host provider,
 * which by default is the first private IPv4 address of an up interface, with Wi-Fi preferred.
 */
namespace Garvora.Sync;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>BSD/POSIX ソケットの <see cref="ILanNetwork"/> 実装。</summary>
public sealed class TcpLanNetwork : ILanNetwork
{
    /// <summary>4 MiB。長さ前置4 byte big-endianのフレーム上限。</summary>
    public const int MaxFrame = 4_194_304;

    /// <summary>
    /// Supplies the host put in LanEndpoint, and a null result falls back to 127.0.0.1.
    /// </summary>
    private readonly Func<string?> _hostProvider;
    private readonly int _connectTimeoutMs;
    private readonly int _readTimeoutMs;
    private TcpListener? _listener;
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();

    public TcpLanNetwork(Func<string?>? hostProvider = null, int connectTimeoutMs = 3_000, int readTimeoutMs = 12_000)
    {
        _hostProvider = hostProvider ?? LocalIpv4;
        _connectTimeoutMs = connectTimeoutMs;
        _readTimeoutMs = readTimeoutMs;
    }

    public Task<LanEndpoint> ListenAsync(Func<ILanLink, Task> onAccept)
    {
        TcpListener listener;
        try
        {
            // Port 0 lets the OS pick a free port, which is read back below, and DualMode accepts
            // IPv4 and IPv6 on one socket.
            listener = new TcpListener(IPAddress.IPv6Any, 0);
            listener.Server.DualMode = true;
            listener.Start();
        }
        catch (Exception ex) when (ex is SocketException or NotSupportedException)
        {
            // Where IPv6 or dual mode is unavailable, the listener accepts IPv4 only.
            listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
        }

        lock (_lock)
        {
            // This check shares the lock Close uses to take _listener, so a listener started after
            // Close is stopped here rather than left running unseen.
            if (_cts.IsCancellationRequested)
            {
                listener.Stop();
                throw new LanException("closed", "network closed");
            }
            _listener = listener;
        }

        var ct = _cts.Token;
        // The accept loop runs detached, so ListenAsync returns without waiting for any
        // connection.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException or InvalidOperationException) { break; }

                var link = new TcpLanLink(client, _readTimeoutMs);
                // Each handler runs separately so a slow one never stalls accepting, and if it
                // throws, its link is closed.
                _ = Task.Run(async () =>
                {
                    try { await onAccept(link).ConfigureAwait(false); }
                    catch (Exception) { link.Close(); }
                });
            }
        });

        // Reports the port the OS actually bound.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return Task.FromResult(new LanEndpoint(_hostProvider() ?? "127.0.0.1", port));
    }

    public async Task<ILanLink> ConnectAsync(string host, int port)
    {
        var client = new TcpClient();
        // Linking to the network token lets Close abort a connect in progress, alongside the
        // timeout (3 000 ms by default).
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        cts.CancelAfter(_connectTimeoutMs);
        try
        {
            // A literal address is dialled directly, while any other host name goes through name
            // resolution.
            if (IPAddress.TryParse(host, out var ip))
                await client.ConnectAsync(ip, port, cts.Token).ConfigureAwait(false);
            else
                await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException or ArgumentException)
        {
            // No link owns the client yet, so it is disposed here, and every failure is reported
            // as "unreachable" with host:port.
            client.Dispose();
            throw new LanException("unreachable", $"{host}:{port}", ex);
        }
        return new TcpLanLink(client, _readTimeoutMs);
    }

    public void Close()
    {
        TcpListener? l;
        // The listener is taken and cleared under the lock, so only one Close call gets it to
        // stop.
        lock (_lock) { l = _listener; _listener = null; }
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        try { l?.Stop(); } catch (SocketException) { }
    }

    /// <summary>
    /// 既定IP。Wi-Fiを優先し、稼働中NICのプライベートIPv4を返す。
    /// </summary>
    public static string? LocalIpv4()
    {
        try
        {
            // Because OrderBy is stable, Wi-Fi interfaces come first and other interfaces keep
            // their enumeration order.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 0 : 1)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && IsPrivate(a))
                ?.ToString();
        }
        catch (NetworkInformationException) { return null; }
    }

    internal static bool IsPrivate(IPAddress a)
    {
        var b = a.GetAddressBytes();
        if (b.Length == 4) return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        return false;
    }
}
