// The PWA's corporate-ledger panel state and AppliedCorporate, as renderer-agnostic host logic (the web still keeps its DOM twin
// as a fallback, so nothing is removed there). Ports the panel's pure slice of money.ts: its state shape. Parity with money.ts.

namespace Garvora.Pos.Money;

/// <summary>The PWA's corporate-ledger panel state: idle until a code is found, then its preview, a suggested portion and any error/applied
/// outcome.</summary>
public sealed record CorporateUiState
{
    /// <summary>True while a long-running step (find/consume/refund/reverse/charge) is in flight; the panel disables its inputs.</summary>
    public required bool Busy { get; init; }
    /// <summary>
    /// Stays null while the panel is idle; it is set once a code is found.
    /// </summary>
    public CorporatePreview? Preview { get; init; }
    /// <summary>The corporate portion to pre-fill, shown as the checkout's suggestion.</summary>
    public double? Suggested { get; init; }
    /// <summary>
    /// Null when the last step succeeded, so a stale error does not linger beside an applied
    /// voucher.
    /// </summary>
    public string? Error { get; init; }
    /// <summary>The applied voucher as a success marker; its truthiness gates ending the session.</summary>
    public AppliedCorporate? Applied { get; init; }
}
