namespace Garvora.Sync;

/// <summary>
/// Outcome of polling the server for one operation's receipt.
///
/// <list type="bullet">
///   <item><description><see cref="Found"/> — the receipt is on the server (either the accepted
///   outcome or a rejection); the reconciler translates it to a local outcome.</description></item>
///   <item><description><see cref="NotFound"/> — the server has no record (404).</description></item>
///   <item><description><see cref="Unauthorized"/> — HTTP 401; the reconciler tries the refresh
///   token once, then pauses with <c>AuthRequired</c>.</description></item>
///   <item><description><see cref="Failed"/> — transport error or unexpected status; retry later.</description></item>
/// </list>
/// </summary>
public abstract record ReceiptRead
{
    /// <summary>Returns the singleton not-found value.</summary>
    public static ReceiptRead NotFoundValue { get; } = new NotFound();

    /// <summary>Returns the singleton unauthorized value.</summary>
    public static ReceiptRead UnauthorizedValue { get; } = new Unauthorized();

    /// <summary>
    /// The private constructor closes the hierarchy: only the four nested records can derive from
    /// ReceiptRead, because nested types can reach a private constructor and nothing outside can. A
    /// switch over Found, NotFound, Failed and Unauthorized therefore covers every case. Adding a
    /// fifth outcome means nesting it here and updating each such switch, including the
    /// reconciler's mapping to local outcomes.
    /// </summary>
    private ReceiptRead()
    {
    }

    /// <summary>Receipt found; carries the validated outcome envelope.</summary>
    /// <param name="Outcome">The parsed outcome envelope.</param>
    public sealed record Found(ServerOutcome Outcome) : ReceiptRead;

    /// <summary>No receipt on the server (404).</summary>
    public sealed record NotFound : ReceiptRead;

    /// <summary>Transport failure or retryable status.</summary>
    /// <param name="Error">Diagnostic message.</param>
    /// <param name="Network">True for a transport-level failure; false for an unexpected status.</param>
    public sealed record Failed(string Error, bool Network) : ReceiptRead;

    /// <summary>HTTP 401; maps to <c>AuthRequired</c> in the reconciler.</summary>
    public sealed record Unauthorized : ReceiptRead;
}
