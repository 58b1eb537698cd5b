using Garvora.Device.Bridge;

namespace Garvora.Pos.Card;

/// <summary>
/// A host-supplied paired terminal (DM-0004 P3b): the reader lives on another box in the
/// salon (its <c>POST /v1/garvora/terminal/*</c> API, served by <c>Garvora.Device.Bridge</c>),
/// reached over the LAN with the v2 token and pinned to its <c>/v1/garvora/pair</c>-reported
/// SPKI sha256. Same <see cref="BridgeTerminalClient"/> transport as
/// <see cref="BridgeCardTerminalClient"/> — the pair is just a different source of
/// (endpoint, token, fingerprint, scopes).
/// </summary>
public sealed class LanTerminalClient : BridgeTerminalClient
{
    /// <summary>
    /// Read on every route, so a re-pair or unpair takes effect on the next request without
    /// rebuilding the client.
    /// </summary>
    private readonly Func<LanTerminalPair?> pair;

    public LanTerminalClient(
        Func<LanTerminalPair?> pair,
        Func<string?, HttpMessageHandler>? handlerFactory = null,
        LanCertWatch? watch = null) : base(handlerFactory, watch) =>
        this.pair = pair;

    /// <summary>
    /// A null pair yields no route and the NotPaired message; a resolved pair passes its charge
    /// permission through, so a pair without the terminal scope or a fingerprint still routes.
    /// </summary>
    protected override Task<(TerminalRoute? Route, string Message)> RouteAsync(CancellationToken ct)
    {
        LanTerminalPair? resolved = pair();
        return Task.FromResult<(TerminalRoute?, string)>(resolved is null
            ? (null, NotPaired)
            : (new TerminalRoute(resolved.BaseUrl, resolved.Token,
                resolved.Fingerprint, resolved.CanChargeCard), ""));
    }
}
