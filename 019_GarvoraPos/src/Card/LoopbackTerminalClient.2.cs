using Garvora.Print.Bridge;

namespace Garvora.Pos.Card;

/// <summary>Talks to the Garvora bridge running on THIS PC over loopback. The port is cached;
/// when a call cannot be delivered to the cached port the cache is dropped so the next
/// attempt re-discovers. A fixed port given to the constructor is always used again.</summary>
public sealed class LoopbackTerminalClient : BridgeTerminalClient
{
    public const string BridgeNotRunning = "bridge is not running on this PC";

    private readonly Lock _lock = new();
    private readonly Func<CancellationToken, Task<int?>> _findPort;
    private int? _port;

    public LoopbackTerminalClient(int? port = null,
        Func<CancellationToken, Task<int?>>? findPort = null,
        Func<string, HttpMessageHandler>? handlerFactory = null)
        : base(handlerFactory)
    {
        _port = port;
        if (port is int fixedPort)
            _findPort = _ => Task.FromResult<int?>(fixedPort);
        else
            _findPort = findPort ?? ((ct) => BridgePrintClient.FindLocalBridgeAsync(600, ct));
    }

    protected override async Task<(TerminalRoute? Route, string Reason)> RouteAsync(CancellationToken ct)
    {
        int? port;
        lock (_lock)
            port = _port;
        // Discovery runs outside the lock; two concurrent calls may both discover, and the last
        // result is the one cached.
        if (port == null) port = await _findPort(ct).ConfigureAwait(false);

        if (port == null) return (null, BridgeNotRunning);
        // A found port is cached so later calls skip discovery until a delivery failure clears it.
        lock (_lock) _port = port;
        return (new TerminalRoute($"http://127.0.0.1:{port}", Token: "", Fingerprint: null, CanChargeCard: true), "");
    }

    protected override void OnNotDelivered()
    {
        // Clearing the cache forces re-discovery next time. A fixed port comes back anyway,
        // because _findPort always returns it.
        lock (_lock) _port = null;
    }
}
