using System.Security.Cryptography;
using System.Text;

namespace Garvora.Camera.Server;

/// <summary>
/// How one live camera remembers its proxy token between restarts.
/// </summary>
/// <remarks>
/// The replacement handoff has no crash window: the new token is written before anything is
/// sent, so a restart before the ack resends it with the swap flag and the device already on it
/// reads it as a no-op. The old token stops being accepted at the ack.
/// </remarks>
public sealed record ProxyTokenState(string Current, int CurrentV, string? Next = null)
{
    /// <summary>
    /// Which window the current token was registered in, sent with it so the device can check
    /// the two windows are in step.
    /// </summary>
    public const int VFresh = 2;

    /// <summary>The tokens the data path answers to, current first.</summary>
    public IReadOnlyList<string> Accepted => Next is null ? [Current] : [Current, Next];

    /// <summary>Whether a request's header carries one of them.</summary>
    public bool Accepts(string? header)
    {
        if (string.IsNullOrEmpty(header))
            return false;

        // Every token is compared, each in constant time, so timing does not tell which matched.
        var sent = Encoding.UTF8.GetBytes(header);
        var matched = false;
        foreach (var token in Accepted)
            matched |= CryptographicOperations.FixedTimeEquals(sent, Encoding.UTF8.GetBytes(token));
        return matched;
    }

    /// <summary>
    /// The token and version a register or ping should carry this round. During a rotation that is
    /// still unconfirmed it is the new one, since that is the one the device ends up holding, and it
    /// always goes out as window 2.
    /// </summary>
    public (string Token, int? V) ToSend() =>
        Next is null ? (Current, CurrentV is VFresh ? VFresh : null) : (Next, VFresh);

    /// <summary>
    /// The state once a device has answered with the token it holds.
    /// </summary>
    /// <remarks>
    /// <paramref name="rotate"/> swaps a fresh token in as soon as the pending one is confirmed, so
    /// a long-running camera does not keep its install-time token.
    /// </remarks>
    public ProxyTokenState OnAck(string sent, bool rotate, Func<string>? fresh = null)
    {
        var state = this;
        // Only an ack of the pending token promotes it; an ack of the current one leaves any
        // rotation pending, so the old token stays accepted.
        if (state.Next is { } pending && sent == pending)
            state = new ProxyTokenState(pending, VFresh);

        // A new rotation starts only once nothing is pending, so at most two tokens are accepted
        // at a time.
        if (rotate && state.Next is null)
            state = state with { Next = (fresh ?? FreshToken)() };

        return state;
    }

    /// <summary>
    /// The state on a fresh window 2 token, unless it already holds one with no rotation pending,
    /// in which case it is returned as it is.
    /// </summary>
    public ProxyTokenState WithoutTlsPairing(Func<string>? fresh = null) =>
        CurrentV is VFresh && Next is null
            ? this
            : new ProxyTokenState((fresh ?? FreshToken)(), VFresh);

    /// <summary>
    /// Sixteen random bytes, written as 32 lowercase hex characters.
    /// </summary>
    public static string FreshToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
}
