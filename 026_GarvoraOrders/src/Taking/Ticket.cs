using Garvora.Core.Models;
using Garvora.Core.Signal;

namespace Garvora.Orders.Taking;

/// <summary>Pure ticket arithmetic — a 1:1 port of <c>js/ticket.js</c>.
/// Reimplements instead of calling BE <c>pricing.ts</c> (different tax model). No I/O.</summary>
public static class Ticket
{
    /// <summary>
    /// Workflow statuses that rule a line out as a merge or minus target. Matching is exact and
    /// case-sensitive, so "Cancelled" would not count as dead.
    /// </summary>
    static readonly HashSet<string> Dead = new() { "cancelled", "rejected" };

    /// <summary>Subtotal = Σ line total.</summary>
    public static double Subtotal(IEnumerable<TicketLine> lines) => lines.Sum(l => l.LineTotal);

    /// <summary>Service charge: fixed → value; percent (default) → subtotal×value/100; 0 when off/zero.</summary>
    public static double ServiceCharge(double subtotal, ServiceFee? fee)
    {
        // An absent, disabled, zero or negative fee yields no charge, so a negative value can
        // never lower the total.
        if (fee == null || !fee.Enabled || fee.Value <= 0) return 0;
        // Any Type other than "fixed", including null, is treated as a percentage. For example,
        // subtotal 40 with value 12.5 gives 5.0. A fixed fee ignores the subtotal and applies even
        // to an empty ticket.
        return fee.Type == "fixed" ? fee.Value : subtotal * fee.Value / 100.0;
    }

    /// <summary>5-char uppercase base36 id — the {@link SignalFile.RandomBase36} twin — fresh per added line.</summary>
    public static string NewLineId() => SignalFile.RandomBase36(5);

    /// <summary>12-char uppercase base36 order id.</summary>
    public static string NewOrderId() => SignalFile.RandomBase36(12);

    /// <summary>BE order detail items → working lines (load an order to modify). Carries kind +
    /// worker state through, else every line reads "pending" and the firing draft would mis-price/fire set menus.</summary>
    public static IReadOnlyList<TicketLine> FromOrder(OrderFile order) =>
        [.. order.Items.Select(i => i.ToTicketLine())];

    /// <summary>The "+" merge target: only an identical plain line. Not companions (they ride their
    /// parent) · not discounted · not carrying a serial · not cancelled/rejected ·
    /// same by-weight flag · same kitchen note/guest/course (a merge must NEVER collapse a seat/course apart) ·
    /// same variant. Companions can't be independently merged, dead rows have no active line to add to.</summary>
    public static TicketLine? MergeTarget(IReadOnlyList<TicketLine> lines, string itemId,
        bool soldByWeight = false, string? note = null, int? guestNo = null, int? course = null, string? variantId = null) =>
        lines.FirstOrDefault(l => l.ItemId == itemId && l.Variants.Count == 0 && l.Addons.Count == 0 && l.Modifiers.Count == 0
            && l.VariantId == variantId && l.MarkingCode == null
            && NormalizedNote(l.Note) == NormalizedNote(note) && NormalizedGuest(l.GuestNo) == NormalizedGuest(guestNo)
            && l.Course == course && l.InputValues.Count == 0 && l.ComboSelections.Count == 0
            && l.SoldByWeight == soldByWeight && !l.IsCompanion && l.LineDiscount == null
            && !Dead.Contains(l.WorkflowStatus)
            && l.SerialNumber is null);

    /// <summary>Merge-or-New (quantity +1 by default on the card). Returns the new
    /// list + which line changed. Never fires — the prepaper does that.</summary>
    public static MergeResult? MergeAdd(IReadOnlyList<TicketLine> lines, string itemId, double quantity, bool soldByWeight = false, string? note = null, int? guestNo = null, int? course = null, string? variantId = null)
    {
        var target = MergeTarget(lines, itemId, soldByWeight, note, guestNo, course, variantId);
        // Null tells the caller that no identical line exists and a new line has to be added. The
        // input list is left untouched.
        if (target == null) return null;
        // A zero or negative quantity falls back to +1, so this path never decrements. For
        // example, 2 plus 0 gives 3, and a 1.2 weight line plus 0.35 gives 1.55.
        var newQty = target.Quantity + (quantity > 0 ? quantity : 1);
        // Only the matched line is swapped for a with-copy carrying the new quantity. Every other
        // line keeps its position and instance.
        IReadOnlyList<TicketLine> updated = [.. lines.Select(l => l.LineId == target.LineId ? l with { Quantity = newQty } : l)];
        return new MergeResult(updated, target.LineId, newQty);
    }

    /// <summary>−1 target = the most recent plain, live line of this item.</summary>
    public static TicketLine? MinusTarget(IReadOnlyList<TicketLine> lines, string itemId) =>
        lines.LastOrDefault(l => l.ItemId == itemId && l.Variants.Count == 0 && l.Addons.Count == 0
            && l.Modifiers.Count == 0 && l.VariantId == null && l.MarkingCode == null && l.InputValues.Count == 0 && l.ComboSelections.Count == 0
            && !l.SoldByWeight && !l.IsCompanion && !Dead.Contains(l.WorkflowStatus)
            && l.SerialNumber is null);

    /// <summary>null note ≡ empty: the wire drops empty notes, engine must agree.</summary>
    static string NormalizedNote(string? note) => note?.Trim() ?? "";
    /// <summary>
    /// Null, zero and negative guest numbers all collapse to 0, so "no guest" lines merge with each
    /// other. Notes likewise compare trimmed, with null equal to empty.
    /// </summary>
    static int NormalizedGuest(int? guestNo) => guestNo is > 0 ? guestNo.Value : 0;
}

/// <summary>Result of <see cref="Ticket.MergeAdd"/>: the new line list + what changed.</summary>
public sealed record MergeResult(IReadOnlyList<TicketLine> Lines, string MergedLineId, double NewQuantity);
