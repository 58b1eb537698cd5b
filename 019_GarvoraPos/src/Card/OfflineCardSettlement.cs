namespace Garvora.Pos.Card;

/// <summary>
/// What an offline payment came to, for the pay page: its status, the flash to show, whether the
/// sheet closes and whether the payment reached the journal.
/// </summary>
public sealed record OfflinePayOutcome(OfflinePayStatus Status, string Flash, bool ClosesSheet, bool PaymentRecorded)
{
    /// <summary>The payment is in the journal; the sheet closes.</summary>
    public static OfflinePayOutcome Accepted(string flash) => new(OfflinePayStatus.Accepted, flash, true, true);

    /// <summary>Nothing was written; the sheet stays open for another try.</summary>
    public static OfflinePayOutcome Refused(string flash) => new(OfflinePayStatus.Refused, flash, false, false);

    /// <summary>The write may have landed: the sheet closes so the sale is not charged again.</summary>
    public static OfflinePayOutcome Reconcile(string flash) => new(OfflinePayStatus.NeedsReconciliation, flash, true, false);

    /// <summary>The sale is gone or closed already.</summary>
    public static OfflinePayOutcome Closed(string flash) => new(OfflinePayStatus.Closed, flash, true, false);

    /// <summary>Another offline payment holds the journal; nothing changed.</summary>
    public static OfflinePayOutcome Busy { get; } = new(OfflinePayStatus.Busy, "", false, false);
}

/// <summary>The card amount of a queued offline order: its subtotal and what is due with the tip.</summary>
public sealed record OfflineCardQuote(double Subtotal, double Due);

/// <summary>The terminal's standing for an offline card settlement.</summary>
public static class OfflineCardSettlement
{
    /// <summary>A terminal that answered is available; one known at the location that did not answer
    /// is unreachable; with none known there is no terminal.</summary>
    public static CardTerminalStatus Status(TerminalInfo? info, bool terminalKnown) =>
        info is not null ? CardTerminalStatus.Available
        : terminalKnown ? CardTerminalStatus.Unreachable
        : CardTerminalStatus.None;

    /// <summary>The risk detail of a card payment entered by hand while a terminal is known, or
    /// null when the till has no terminal.</summary>
    public static string? ManualRiskDetail(CardTerminalStatus status) => status switch
    {
        CardTerminalStatus.Unreachable => "terminal_unreachable",
        CardTerminalStatus.Available => "terminal_available",
        _ => null,
    };
}
