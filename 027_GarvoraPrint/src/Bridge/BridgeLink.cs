namespace Garvora.Print.Bridge;

/// <summary>Network coordinates of the LAN agent: its address, port and bearer token, plus the
/// TLS certificate SHA-256 pinned at pairing. <see cref="Fingerprint"/> is null for the loopback agent, which is
/// spoken to over plain HTTP; for a LAN peer it is that peer's pin, the one
/// <see cref="LanTls.ShortFingerprint"/> renders as the pairing confirmation code.</summary>
public sealed record BridgeLink(string Host, int Port, string Token, string? Fingerprint = null)
{
    /// <summary>
    /// The loopback agent uses plain HTTP on this port; paired LAN agents listen on LanPort.
    /// </summary>
    public const int LocalPort = 9100;
    public const int LanPort = 9101;

    /// <summary>The agent's actual address: TLS when it is pinned, plain HTTP for the loopback agent.</summary>
    public string BaseUrl => LanTls.BaseUrl(Host, Port, Fingerprint);

    /// <summary>The same grouped pin the pairing card shows in clear, so the two ends can be compared by eye.</summary>
    public string? ShortFingerprint => Fingerprint is { Length: >= 16 } pin ? LanTls.ShortFingerprint(pin) : null;

    /// <summary>True only for a genuinely local bridge: unpinned, without a token and on a loopback address. A paired
    /// LAN agent is never one of those, even though its address can still be loopback.</summary>
    public bool IsLoopback => Fingerprint is null && Token.Length == 0 && Host is "127.0.0.1" or "localhost" or "::1";

    /// <summary>The agent this process sits next to, on a plain-HTTP loopback port.</summary>
    public static BridgeLink Loopback(int port = LocalPort) => new("127.0.0.1", port, "");
}
