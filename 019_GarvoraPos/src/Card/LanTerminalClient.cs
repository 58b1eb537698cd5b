/*
 * Routes card-terminal calls to a paired LAN bridge. RouteAsync turns the current pairing into a
 * TerminalRoute, or returns no route with NotPaired when the delegate yields null.
 */
using Garvora.Device.Bridge;
using System.Net.Http;

namespace Garvora.Pos.Card;

/// <summary>
/// LAN 配對刷卡：經同區網 bridge 的 HTTPS + API key。`pair` 回傳目前配對（null = 未配對）：
/// 每次都重新取得配對，讓 IP 變動與憑證輪替得以吸收。
/// </summary>
public sealed class LanTerminalClient : BridgeTerminalClient
{
    private readonly Func<LanTerminalPair?> _pair;

    public LanTerminalClient(
        Func<LanTerminalPair?> pair,
        Func<string, HttpMessageHandler>? handlerFactory = null,
        LanCertWatch? watch = null) : base(handlerFactory, watch)
    {
        _pair = pair;
    }

    protected override Task<(TerminalRoute? Route, string Reason)> RouteAsync(CancellationToken ct)
    {
        // The pairing is read again on every call, so a changed host, port, token or fingerprint
        // takes effect without rebuilding the client.
        var pair = _pair();
        return Task.FromResult<(TerminalRoute?, string)>(pair == null
            ? (null, NotPaired)
            : (new TerminalRoute(pair.BaseUrl, pair.Token, pair.Fingerprint, pair.CanChargeCard), ""));
    }
}
