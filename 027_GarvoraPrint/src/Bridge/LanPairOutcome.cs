using Garvora.Print;

namespace Garvora.Print.Bridge;

/// <summary>
/// All six results of the pair exchange, exhaustively matchable. Pure data.
/// </summary>
/// <typeparam name="T">The success payload type.</typeparam>
public abstract record LanPairOutcome<T>
{
    /// <summary>
    /// Only the nested records can reach this private constructor, so no type outside
    /// LanPairOutcome can derive from it. That keeps the six cases the only possible shapes, which
    /// lets a switch over them cover every outcome. Any new result needs a new nested record here,
    /// and every match over this type must then handle it too.
    /// </summary>
    private LanPairOutcome()
    {
    }

    /// <summary>
    /// The device exchanged its token. The caller persists Pair (token plus
    /// the authenticity-checked pinned fingerprint) in the SAME write as
    /// trust, then derives both the shown and stored label from
    /// LanTls.ShortFingerprint(Pair.Fingerprint).
    /// </summary>
    /// <param name="Pair">The established pair with its pinned cert.</param>
    public sealed record Success(T Pair) : LanPairOutcome<T>;

    /// <summary>
    /// The endpoint content changed between confirm issue and Enter and the
    /// user refused to re-verify (or the PIN box already holds a valid PIN).
    /// Verify only a new endpoint shown here.
    /// </summary>
    /// <param name="Presented">The fingerprint presented afterwards.</param>
    public sealed record FingerprintChanged(string Presented)
        : LanPairOutcome<T>;

    /// <summary>
    /// Peer answered an echo that is not session + own nonce bound under the
    /// pinned cert -- with a valid PIN never sent or shown.
    /// </summary>
    /// <param name="Echoed">The short fingerprint the peer echoed.</param>
    /// <param name="TokenLeft">Whether the peer's 401 carried one.</param>
    public sealed record EchoMismatch(string Echoed, bool TokenLeft)
        : LanPairOutcome<T>;

    /// <summary>Wrong PIN (401, retries may remain).</summary>
    public sealed record InvalidPin() : LanPairOutcome<T>;

    /// <summary>Peer throttling the same origin (429).</summary>
    public sealed record RateLimited() : LanPairOutcome<T>;

    /// <summary>Anything else, carrying detail.</summary>
    /// <param name="Detail">Reason text for the user.</param>
    public sealed record Failed(string Detail) : LanPairOutcome<T>;
}
