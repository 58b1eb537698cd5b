/*
 * Routes card-terminal calls to a bridge on this machine over plain loopback HTTP. RouteAsync uses
 * the cached port, or resolves one through the find delegate, and then stores it under the lock.
 * OnNotDelivered clears the cache, so the next call resolves the port again.
 */
using System.Net.Http;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Card;

/// <summary>
/// 經 loopback bridge 收刷卡（免配對）。設定檔裡有 Port 就固定用它（相容舊設定）；
/// 沒有才自動找出本機 bridge 的埠。
///
/// 為什麼要自動找：loopback bridge 綁動態可用埠，未必永遠在同一個埠；
/// 固定連某個埠就會一直 ConnectionRefused。loopback HTTP 免憑證釘，故無需指紋。
///
/// 測試可注入 <paramref name="findPort"/>，避免真連 mDNS。
/// </summary>
public sealed class LoopbackTerminalClient : BridgeTerminalClient
{
    public const string BridgeNotRunning = "bridge is not running on this PC";

    private readonly Func<CancellationToken, Task<int?>> _findPort;
    private readonly Lock _lock = new();
    private int? _port;

    /// <param name="port">設定檔裡的埠；有值就固定用它。</param>
    /// <param name="findPort">測試替身：取得本機 bridge 埠；預設走 mDNS。</param>
    public LoopbackTerminalClient(
        int? port = null,
        Func<CancellationToken, Task<int?>>? findPort = null,
        Func<string, HttpMessageHandler>? handlerFactory = null)
        : base(handlerFactory)
    {
        _port = port;
        // With a configured port, the finder just returns that port, so the same port comes back
        // after the cache is cleared. Otherwise the injected finder is used, or the default
        // local-bridge discovery.
        _findPort = port is int fixedPort
            ? _ => Task.FromResult<int?>(fixedPort)
            : findPort ?? (ct => BridgePrintClient.FindLocalBridgeAsync(600, ct));
    }

    protected override async Task<(TerminalRoute? route, string error)> RouteAsync(CancellationToken ct)
    {
        int? p;
        lock (_lock)
            p = _port;
        if (p is null)
        {
            // The finder is awaited outside the lock because a lock cannot span an await. Two
            // concurrent calls may both resolve a port, and the later write wins.
            p = await _findPort(ct).ConfigureAwait(false);
        }
        if (p is not int port)
        {
            return (null, BridgeNotRunning);
        }
        lock (_lock)
            _port = port;
        // The route has an empty token and no fingerprint, and loopback routes are always allowed
        // to charge.
        return (new TerminalRoute($"http://127.0.0.1:{port}", "", Fingerprint: null, CanChargeCard: true), "");
    }

    // 沒送達（連線被拒/逾時）— 可能 bridge 重啟換了埠；清掉快取下次重新解析。
    protected override void OnNotDelivered()
    {
        lock (_lock)
            _port = null;
    }
}
