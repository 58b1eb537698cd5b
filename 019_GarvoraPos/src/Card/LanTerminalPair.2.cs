using Garvora.Device.Bridge;

namespace Garvora.Pos.Card;

/// <summary>
/// One host-paired terminal: the reader lives on another box in the salon (an S700 on its
/// LAN) and its <c>/v1/garvora/terminal/*</c> endpoint — the same HTTP API the local bridge
/// serves on :48081 — is reached straight from the tenant shell. This is DM-0004's P3b:
/// one <see cref="Garvora.Device.Bridge.PosBridge"/> per Windows tenant, no shared
/// per-machine daemon.
/// </summary>
/// <param name="Host">
/// The terminal bridge's advertised <c>_garvora-bridge._tcp</c> address (an mDNS/DNS name
/// or an IP literal) — resolved per request, so a DHCP lease change costs a discovery
/// query, never a re-pair.
/// </param>
/// <param name="Port">The advertised port.</param>
/// <param name="Token">
/// The protocol-v2 bearer token — a pairing code redeemed at
/// <c>POST /v1/garvora/pair</c> (<see cref="LanTerminalDiscovery.RedeemAsync"/>), not an
/// owner-env secret.
/// </param>
/// <param name="Fingerprint">
/// The bridge's <c>/v1/garvora/pair</c>-pinned SPKI sha256, <c>"sha256:&lt;hex&gt;"</c>.
/// <c>null</c> (or empty) is a plain-HTTP (protocol-v1) dev fake digesting no real cert:
/// the client then does not validate the certificate — never a production pairing (every
/// shipped bridge serves TLS).
/// </param>
/// <param name="Scopes">
/// The granted v2 scopes. Empty means a protocol-v1 bridge (token v1 grants everything);
/// a v2 reply always names at least <c>health</c>, which alone cannot charge a card.
/// </param>
public sealed record LanTerminalPair(
    string Host,
    int Port,
    string Token,
    string? Fingerprint = null,
    IReadOnlySet<string>? Scopes = null)
{
    /// <summary>
    /// The v2 scope that authorizes charging a card on this terminal. Only a scope set
    /// that holds this value allows charging.
    /// </summary>
    public const string TerminalScope = "terminal";

    /// <summary>
    /// Whether this pair can charge a card: TLS-pinned (production pairs always are —
    /// the plain-HTTP fingerprint-less fake is dev-only and read-only) and granted the
    /// <see cref="TerminalScope"/>.
    /// </summary>
    public bool CanChargeCard =>
        Fingerprint is not null && (Scopes?.Contains(TerminalScope) ?? false);

    /// <summary>
    /// The bridge base URL: <c>https://&lt;host&gt;:&lt;port&gt;</c> when pinned (the only
    /// shippable case), <c>http://</c> for the plain-HTTP dev fake.
    /// </summary>
    public string BaseUrl => LanHttp.BaseUrl(Host, Port, Fingerprint);
}
