using Garvora.Orders.Bill;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// The till's answers to results its sheets and commands are handed: the operator's decision on a card charge the
/// terminal left without an outcome (joined to the controller as the approved card is), what a sale outside an order
/// left undone (its receipt or fiscal receipt), and the bill saved first where 019 plans it
/// (<see cref="PosBillAutoSave.Needs"/>).
/// </summary>
internal sealed partial class PosMode
{
    /// <summary>The operator's answer on a charge left unanswered, keyed on the terminal by hand, found unfinished, or a
    /// journal set aside, recorded as a <c>card_payment_manual</c> risk event of the charge and its order. A charge
    /// decided paid is recorded as a payment by the approval that follows it (at once, or on the order's next card
    /// press, which reuses the approved record without a second charge).</summary>
    private void CardDecided(PosChargeJournalEntry entry, bool paid, string how) =>
        Controller.RecordRisk(PosRiskEventType.CardPaymentManual, LocationId, BillMoney.FromMinor(entry.AmountMinor, entry.Currency),
            (paid ? "paid · " : "not_paid · ") + how, entry.OrderId, entry.OrderNumber,
            tipAmount: BillMoney.FromMinor(Math.Max(0, entry.TipMinor), entry.Currency));

    /// <summary>What a sale outside an order left undone, said after its done text: a receipt neither recorded nor queued
    /// in the journal (a card sale still gets its fiscal receipt after it) or a fiscal receipt that failed, with the
    /// reason; null when both went through (or the receipt waits in the journal).</summary>
    public static string? SaleTrouble(StandaloneSaleResult? sale) => sale is null ? null
        : sale.Receipt is null && !sale.ReceiptPending
            ? "The receipt was not recorded" + (sale.Fiscal is { Ok: false, Skipped: false } f ? ": " + (f.Error ?? "error") : "") + "."
        : sale.Fiscal is { Ok: false, Skipped: false } g ? "The fiscal receipt failed: " + (g.Error ?? "error") + "."
        : null;

    /// <summary>A bill command on an unsaved ticket (<see cref="PosBillAutoSave.Needs"/>) saves the ticket first, kept
    /// open on this till, then runs; a save that fails, is queued or lost to other work says so and nothing runs.</summary>
    public Func<Task> SavedFirst(string id, PosCommandContext facts, Func<Task> run) => !PosBillAutoSave.Needs(id, facts) ? run
        : async () =>
        {
            var texts = PosBillAutoSaveTexts.For(Lang);
            var saved = await Taking.SaveBillAsync();
            if (saved.Kind == BillSaveKind.Opened) await run();
            else Ports.Flash(saved.Kind switch
            {
                BillSaveKind.Queued => texts.Queued,
                BillSaveKind.Elsewhere => texts.Busy,
                _ => texts.SaveFailed,
            });
        };
}
