/*
 * Finds the combo deal that gives the largest saving over a ticket's plain lines, then helps apply
 * it. ForTicket maps ticket lines to Line records, using Plain to flag each one, and gathers combo
 * items through Candidates. For runs SuggestFor on each candidate, skips suggestions whose
 * Signature is in the dismissed set, and keeps the one with the biggest Savings. Picks,
 * ConsumeFrom and ItemsLabel then work from a Suggestion's Draft and ConsumeLines. No member keeps
 * state between calls.
 */
using System.Collections.Immutable;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

public static class PosComboSuggest
{
    public sealed record Candidate(
        string ItemId,
        string Name,
        double Price,
        IReadOnlyList<CdnComboSlot> Slots);

    public sealed record Line(
        string LineId,
        string ItemId,
        double Quantity,
        double UnitPrice,
        bool Plain);

    public sealed record Consume(string LineId, int Quantity);

    public sealed record Suggestion(
        string ComboItemId,
        string Name,
        IReadOnlyDictionary<string, string> Draft,
        IReadOnlyList<Consume> ConsumeLines,
        double ComboTotal,
        double Savings,
        string Signature);

    /// <summary>
    /// Rounds half up to cents, and returns 0 for NaN or infinity. For example, 12.344 becomes
    /// floor(1234.4 + 0.5) / 100 = 12.34, and -0.125 becomes floor(-12.5 + 0.5) / 100 = -0.12.
    /// </summary>
    private static double Money(double n)
    {
        if (!double.IsFinite(n)) return 0;
        return Math.Floor((n * 100) + 0.5) / 100;
    }

    /// <summary>
    /// Keeps, in their order, only slots that have an Id and at least one choice with an ItemId. A
    /// null input gives an empty list.
    /// </summary>
    public static IReadOnlyList<CdnComboSlot> SlotsOf(IReadOnlyList<CdnComboSlot>? slots)
    {
        var list = new List<CdnComboSlot>();
        list.AddRange((
            slots ?? Array.Empty<CdnComboSlot>()).Where(s =>
            !string.IsNullOrEmpty(s.Id) &&
            (s.Choices ?? new List<CdnComboChoice>()).Any(c =>
                !string.IsNullOrEmpty(c.ItemId))));
        return [.. list];
    }

    /// <summary>
    /// A null Required counts as required, so a slot is optional only when Required is explicitly
    /// false.
    /// </summary>
    public static bool SlotRequired(CdnComboSlot slot) =>
        slot.Required != false;

    /// <summary>
    /// Uses the first choice that matches itemId. A missing choice or a null PriceDelta gives 0.
    /// </summary>
    public static double ChoiceDelta(CdnComboSlot slot, string itemId)
    {
        var choice = (slot.Choices ?? new List<CdnComboChoice>()).FirstOrDefault(c =>
            c.ItemId == itemId);
        return Money(choice?.PriceDelta ?? 0);
    }

    /// <summary>
    /// Fills the slots greedily in order, taking one unit of the priciest eligible line for each
    /// slot. For example, a burger at 5.00 and a drink at 2.00 in a combo priced 6.00 with no
    /// deltas give total 6.00 and savings 1.00. At a combo price of 7.50 the savings come to -1.50,
    /// so the result is null.
    /// </summary>
    private static Suggestion? SuggestFor(
        Candidate combo,
        IReadOnlyList<Line> lines)
    {
        var slots = SlotsOf(combo.Slots);
        // Negated comparison so that a NaN price is rejected as well as a negative one.
        if (slots.Count == 0 || !(combo.Price >= 0)) return null;

        var room = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only plain lines with a positive whole quantity get units to give. A quantity of 2.5 or
        // 0 leaves the line out.
        foreach (var l in lines)
        {
            if (!l.Plain ||
                l.Quantity <= 0 ||
                !double.IsFinite(l.Quantity) ||
                l.Quantity != Math.Floor(l.Quantity)) continue;
            room[l.LineId] = (int)l.Quantity;
        }

        var draft = new Dictionary<string, string>(StringComparer.Ordinal);
        var order = new List<string>();
        var taken = new Dictionary<string, int>(StringComparer.Ordinal);
        double sum = 0;
        double delta = 0;
        int picked = 0;

        foreach (var slot in slots)
        {
            var set = (slot.Choices ?? new List<CdnComboChoice>())
                .Select(c => c.ItemId)
                .Where(id => !string.IsNullOrEmpty(id))
                .ToHashSet(StringComparer.Ordinal);
            Line? priciest = null;
            foreach (var l in lines)
            {
                if (!set.Contains(l.ItemId) ||
                    room.GetValueOrDefault(l.LineId) <= 0) continue;
                // Strict comparison, so among lines with equal prices the earliest one wins.
                if (priciest is null || l.UnitPrice > priciest.UnitPrice)
                    priciest = l;
            }

            if (priciest is null)
            {
                // A required slot with no matching line fails the whole combo. An optional one is
                // just left out of the draft.
                if (!SlotRequired(slot)) continue;
                return null;
            }

            room[priciest.LineId] = room.GetValueOrDefault(priciest.LineId) - 1;
            // Records the order in which lines were first used, and ConsumeLines follows that
            // order.
            if (!taken.ContainsKey(priciest.LineId)) order.Add(priciest.LineId);
            taken[priciest.LineId] = taken.GetValueOrDefault(priciest.LineId) + 1;
            draft[slot.Id] = priciest.ItemId;
            sum += priciest.UnitPrice;
            delta += ChoiceDelta(slot, priciest.ItemId);
            picked++;
        }

        // A combo filled by fewer than two picks is never suggested.
        if (picked < 2) return null;
        double total = Money(combo.Price + delta);
        double savings = Money(sum - total);
        if (savings <= 0) return null;
        var consume = order.Select(id => new Consume(id, taken[id])).ToList();
        // The consume parts are sorted so the signature does not depend on slot order. For keeps
        // this value out of the dismissed set.
        var sig = combo.ItemId + "|" + string.Join(
            ",", consume
                .Select(c => $"{c.LineId}x{c.Quantity}")
                .OrderBy(x => x, StringComparer.Ordinal));
        return new Suggestion(
            combo.ItemId, combo.Name, draft, consume, total, savings, sig);
    }

    public static Suggestion? For(
        IReadOnlyList<Candidate> combos,
        IReadOnlyList<Line> lines,
        IReadOnlySet<string>? dismissed = null)
    {
        if (combos.Count == 0 ||
            !lines.Any(l => l.Plain)) return null;
        Suggestion? best = null;
        foreach (var combo in combos)
        {
            var s = SuggestFor(combo, lines);
            if (s is null) continue;
            if (dismissed is not null &&
                dismissed.Contains(s.Signature)) continue;
            // Strict comparison, so on equal savings the earlier combo stays.
            if (best is null || s.Savings > best.Savings) best = s;
        }

        return best;
    }

    /// <summary>
    /// Subtracts the used quantities. A line that reaches zero or below is dropped, and untouched
    /// lines keep their place. Consume LineIds must be distinct, since ToDictionary throws on
    /// duplicates. Those built by SuggestFor are distinct.
    /// </summary>
    public static IReadOnlyList<TicketLine> ConsumeFrom(
        IReadOnlyList<TicketLine> lines,
        IReadOnlyList<Consume> consume)
    {
        var use = consume.ToDictionary(c => c.LineId, c => c.Quantity, StringComparer.Ordinal);
        var outLines = new List<TicketLine>();
        foreach (var l in lines)
        {
            if (!use.TryGetValue(l.LineId, out var n))
            {
                outLines.Add(l);
                continue;
            }

            var left = l.Quantity - n;
            if (left > 0) outLines.Add(l with { Quantity = left });
        }

        return outLines;
    }

    /// <summary>
    /// Only a line in "new" status with no added or fired time, no hold, kitchen lock, weighing,
    /// marking code, variant, inputs, addons, combo selections, variants or non-empty modifier
    /// group counts as plain.
    /// </summary>
    public static bool Plain(TicketLine l) =>
        l.AddedAt is null &&
        l.WorkflowStatus == "new" &&
        !l.KitchenLocked &&
        l.FiredAt is null &&
        !l.Held &&
        !l.SoldByWeight &&
        l.MarkingCode is null &&
        l.VariantId is null &&
        l.InputValues.Count == 0 &&
        l.Addons.Count == 0 &&
        l.ComboSelections.Count == 0 &&
        l.Variants.Count == 0 &&
        !l.Modifiers.Values.Any(v => v.Count > 0);

    /// <summary>
    /// Walks the categories in order and skips items with no id or no usable slots, stoplisted
    /// items, items with "hidden" status and items off schedule at nowMs. An id listed in several
    /// categories is kept once, from its first occurrence.
    /// </summary>
    public static IReadOnlyList<Candidate> Candidates(
        TakingUi ui,
        long? nowMs = null)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<Candidate>();
        foreach (var cat in ui.Categories)
        {
            foreach (var item in cat.Items)
            {
                if (string.IsNullOrEmpty(item.Id) ||
                    SlotsOf(item.ComboSlots).Count == 0 ||
                    item.Stoplist ||
                    item.Status == "hidden" ||
                    ui.OffSchedule(item, nowMs) ||
                    !seen.Add(item.Id)) continue;
                list.Add(new Candidate(
                    item.Id,
                    item.Name,
                    item.Price,
                    item.ComboSlots));
            }
        }

        return list;
    }

    public static Suggestion? ForTicket(TakingUi ui, long? nowMs = null)
    {
        // Returns null for fewer than two lines, even when a single line has a quantity of 2.
        if (ui.Lines.Count < 2) return null;
        var combos = Candidates(ui, nowMs);
        if (combos.Count == 0) return null;
        return For(
            combos,
            ui.Lines.Select(l => new Line(
                l.LineId, l.ItemId, l.Quantity, l.UnitPrice, Plain(l))).ToList(),
            ui.ComboSuggestDismissed);
    }

    /// <summary>
    /// Skips slots with no draft entry, or whose drafted item is no longer among the slot's
    /// choices. A blank name falls back to the item id, and a zero delta is stored as null.
    /// </summary>
    public static IReadOnlyList<OrderComboSelection> Picks(
        IReadOnlyList<CdnComboSlot> slots,
        IReadOnlyDictionary<string, string> draft,
        Func<string, string> nameOf)
    {
        var outSels = new List<OrderComboSelection>();
        foreach (var slot in SlotsOf(slots))
        {
            if (!(draft.TryGetValue(slot.Id, out var chosen) &&
                  (slot.Choices ?? new List<CdnComboChoice>()).Any(c =>
                      c.ItemId == chosen))) continue;
            var d = ChoiceDelta(slot, chosen);
            var name = nameOf(chosen);
            outSels.Add(new OrderComboSelection
            {
                SlotId = slot.Id,
                ItemId = chosen,
                Name = string.IsNullOrWhiteSpace(name) ?
                    chosen : name,
                PriceDelta = d != 0 ? d : null,
            });
        }

        return outSels;
    }

    /// <summary>
    /// Looks up each consumed line by id and leaves out any that are missing. A quantity above 1 is
    /// shown with a suffix, as in "Burger, Cola ×2".
    /// </summary>
    public static string ItemsLabel(
        Suggestion s,
        IReadOnlyList<TicketLine> lines) =>
        string.Join(", ", s.ConsumeLines.Select(c =>
        {
            var l = lines.FirstOrDefault(x => x.LineId == c.LineId);
            if (l is null) return null;
            return c.Quantity <= 1 ? l.Name : $"{l.Name} ×{c.Quantity}";
        }).Where(x => x is not null));
}
