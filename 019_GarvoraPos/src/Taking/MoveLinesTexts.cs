/*
 * Holds the strings of the move-items sheet and turns move results into the text the user sees.
 * From builds one instance from a PosText lookup. Block maps each MergeBlock reason to its error
 * string. OutcomeError uses Block for Blocked outcomes and other fields for the rest, with Generic
 * for any reason or outcome not listed. It returns null for Done but an empty string for
 * Cancelled, so callers can tell success from a silent dismissal. ClosesSheet is true only for
 * Done and SourceFailed, so a move that landed but left the source bill open still closes the
 * sheet while showing Duplicate.
 */
namespace Garvora.Pos.Taking;

/// <summary>
/// <see cref="MoveLinesSheet"/>'ün boyadığı düz satır haritaları.
/// </summary>
public sealed record MoveLinesTexts(
    string Open, string Title, string Hint, string Lines, string Target,
    string OpenBills, string FreeTables, string NoTargets,
    string SentTag, string Confirm, string Cancel,
    string Stale, string Done, string Duplicate, string Generic, string Offline,
    string ErrTerminal, string ErrAggregator, string ErrPartials, string ErrAdvances,
    string ErrCorporate, string ErrLoyalty, string ErrFamily, string ErrOnline, string ErrEmpty)
{
    /// <summary>Anahtarlar yoksa İngilizce'ye düşer.</summary>
    public static MoveLinesTexts From(PosText? text = null)
    {
        // With no PosText passed, PosText.En itself becomes the lookup, so every key is read from
        // the English table.
        var t = text ?? PosText.En;
        // Arguments are named, so their order here need not follow the record's parameter order.
        // Each one pairs a key with the English literal used when the lookup lacks that key. The
        // Err fields feed Block, and Stale, Offline, Duplicate and Generic feed OutcomeError. A
        // key missing from a language therefore surfaces in those methods as the literal written
        // here.
        return new MoveLinesTexts(
            Open: t["MoveLinesOpen", "Move items"],
            Title: t["MoveLinesTitle", "Move items to another bill"],
            Hint: t["MoveLinesHint",
                "Items keep their kitchen status — the kitchen does not cook them again. " +
                "The move is logged in “Risky operations”."],
            Lines: t["MoveLinesLines", "What to move"],
            Target: t["MoveLinesTarget", "Where"],
            OpenBills: t["MoveLinesOpenBills", "Open bills"],
            FreeTables: t["MoveLinesFreeTables", "Free tables (new bill)"],
            NoTargets: t["MoveLinesNoTargets", "No open bills or free tables"],
            SentTag: t["MoveLinesSentTag", "in the kitchen"],
            Confirm: t["MoveLinesConfirm", "Move"],
            Cancel: t["MoveLinesCancel", "Cancel"],
            Stale: t["MoveLinesStale", "The bill has changed — reopen it and try again"],
            Done: t["MoveLinesDone", "Items moved"],
            Duplicate: t["MoveLinesDuplicate",
                "Items moved, but the source bill could not be closed — check for duplicates"],
            Generic: t["MoveLinesGeneric", "Could not merge the orders"],
            Offline: t["MoveLinesOffline", "No connection — moving items needs the network"],
            ErrTerminal: t["MoveLinesErrTerminal", "The order is already closed"],
            ErrAggregator: t["MoveLinesErrAggregator", "Aggregator orders are managed on the Orders page"],
            ErrPartials: t["MoveLinesErrPartials", "The order has partial payments and cannot be merged"],
            ErrAdvances: t["MoveLinesErrAdvances", "The order has prepayments and cannot be merged"],
            ErrCorporate: t["MoveLinesErrCorporate", "A corporate-account charge is applied — cannot merge"],
            ErrLoyalty: t["MoveLinesErrLoyalty", "A loyalty reward is applied — cannot merge"],
            ErrFamily: t["MoveLinesErrFamily", "A family-cart order cannot be merged"],
            ErrOnline: t["MoveLinesErrOnline", "An online payment is in progress — cannot merge"],
            ErrEmpty: t["MoveLinesErrEmpty", "The order has no items to move"]);
    }

    /// <summary>Sheets gibi "no fixed reason code" → <c>Generic</c>.</summary>
    public string Block(MergeBlock reason) => reason switch
    {
        MergeBlock.Terminal => ErrTerminal,
        MergeBlock.Aggregator => ErrAggregator,
        MergeBlock.HasPartials => ErrPartials,
        MergeBlock.HasAdvances => ErrAdvances,
        MergeBlock.CorporateRedeem => ErrCorporate,
        MergeBlock.LoyaltyRedeem => ErrLoyalty,
        MergeBlock.FamilyChild => ErrFamily,
        MergeBlock.OnlinePayment => ErrOnline,
        MergeBlock.Empty => ErrEmpty,
        _ => Generic
    };

    /// <summary>
    /// Bu çıktının kullanıcıya ulaşan satırı. Done null; NoAccess için
    /// verilen <paramref name="noStaffAccess"/> metni döner.
    /// </summary>
    public string? OutcomeError(MoveLinesOutcome outcome, string noStaffAccess) => outcome switch
    {
        MoveLinesOutcome.Done => null,
        MoveLinesOutcome.Blocked b => Block(b.Reason),
        MoveLinesOutcome.Stale => Stale,
        MoveLinesOutcome.Offline => Offline,
        MoveLinesOutcome.NoAccess => noStaffAccess,
        MoveLinesOutcome.Cancelled => "",
        MoveLinesOutcome.SourceFailed => Duplicate,
        _ => Generic
    };

    /// <summary>Sheet kapanmalı mı — false ise açık kalır (kullanıcı düzeltir).</summary>
    public static bool ClosesSheet(MoveLinesOutcome outcome) =>
        outcome is MoveLinesOutcome.Done or MoveLinesOutcome.SourceFailed;
}
