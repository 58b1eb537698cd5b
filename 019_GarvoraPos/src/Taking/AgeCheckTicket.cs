using AgeGate = Garvora.Pos.Taking.AgeCheckRules;
using Garvora.Orders.Hall;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.Taking;

/// <summary>Ticket-level glue for <see cref="AgeCheckRules"/>. Gathers the required age (the
/// tag rule is evaluated in the <see cref="AgeCheckMenu"/>, not here) and builds the block list
/// for the UI with the server-issued token.</summary>
public static class AgeCheckTicket
{
    /// <summary>A line as the UI knows it: who it is, a key for it inside the ticket (line-id,
    /// receipt-line id, portal cart-key) and its product graph — for combo rows every leaf item,
    /// for composite lines the composite id plus its leaves. <c>Removable</c> is only meaningful
    /// for the portal fast-lane, where a block can proceed without that line; the desktop's
    /// combos are immutable, so its lines are always removable (= "go back", no lock).</summary>
    public sealed record Line(
        string LineId,
        string ItemId,
        string Label,
        IReadOnlyList<string>? ComboItemIds = null,
        bool Removable = true,
        double Amount = 0);

    /// <summary>The settings when the age check applies for <paramref name="country"/>, else null.</summary>
    public static AgeCheckSettings? Settings(AgeCheckSettings raw, string? country)
        => AgeGate.Applies(raw, country) ? raw : null;

    /// <summary>The required age of one line: the item and its combo items, evaluated in the
    /// menu's category tree. An item not on the menu falls back to the catalog item's own tags
    /// (main item only).</summary>
    public static int? AgeOf(Line line, AgeCheckSettings st, AgeCheckMenu menu,
        System.Func<string, CdnMenuItem?>? fallback = null)
    {
        // Age of one product id. Only the main item may use the catalog fallback (fb), so a combo
        // leaf that is not on the menu contributes null instead of an age.
        int? O(string id, bool fb)
        {
            var item = menu?.Item(id);
            if (item is null)
            {
                item = fb ? fallback?.Invoke(id) : null;
                if (item is null) return null;
                // Not on the menu but known to the catalog: its own tags, no category chain.
                return AgeGate.AgeOf(AgeGate.TagsOf(item), null, st, _ => null);
            }
            return menu.AgeOf(id, st);
        }
        // The main item comes first, then each combo leaf. A null ComboItemIds counts as no
        // leaves, and RequiredAge combines all of them into the line's age.
        IEnumerable<int?> kinds = [O(line.ItemId, true)];
        kinds = kinds.Concat((line.ComboItemIds ?? []).Select(id => O(id, false)));
        return AgeGate.RequiredAge(kinds);
    }

    public static int? RequiredAge(IEnumerable<Line> lines, AgeCheckSettings st, AgeCheckMenu menu,
        System.Func<string, CdnMenuItem?>? fallback = null)
        => AgeGate.RequiredAge(lines.Select(l => AgeOf(l, st, menu, fallback)));

    /// <summary>Build the prompt for a ticket: its qualifying lines not yet covered by
    /// <paramref name="confirmed"/>, the server-issued <paramref name="token"/> and the required
    /// age. Null when there is nothing to check.</summary>
    public static AgeCheckPrompt? Prompt(
        IEnumerable<Line> lines,
        AgeCheckSettings st,
        AgeCheckMenu menu,
        AgeConfirmation? confirmed,
        long token = 0,
        System.Func<string, CdnMenuItem?>? fallback = null)
    {
        // Settings returns null where the check does not apply, so a null st never produces a
        // prompt.
        if (st is null) return null;
        var qual = lines.Select(l => (line: l, age: AgeOf(l, st, menu, fallback)))
                        .Where(x => AgeGate.Qualifies(x.age))
                        .ToList();
        // When no line qualifies, the required age is null and there is no prompt.
        if (AgeGate.RequiredAge(qual.Select(x => x.age)) is not { } age) return null;
        // A confirmation that covers the whole required age suppresses the prompt entirely.
        if (AgeGate.Covers(confirmed, age)) return null;

        // Only lines above the already confirmed age are listed, and with no confirmation the bar
        // is 0. E.g. with cover 16 and required 18, a line needing 16 is left out and one needing
        // 18 is shown.
        var cover = confirmed?.CoversAge ?? 0;
        return new AgeCheckPrompt(
            age,
            [.. qual.Where(x => x.age > cover)
                    .Select(x => new AgeCheckLineView(x.line.LineId, x.line.Label, x.line.Removable, x.line.Amount))],
            Token: token);
    }

    /// <summary>Age can be refused by removing the qualifying towers from the till. If a qualifying
    /// line comes from a composite/combo, removing it alone would leave the rest of its order path
    /// broken; those refusals are not representable by selecting only lines.</summary>
    public static IReadOnlySet<string> RefuseDrop(AgeCheckPrompt p)
        => p.Lines.Where(l => l.Removable).Select(l => l.LineId)
            .ToHashSet(System.StringComparer.Ordinal);

    /// <summary>True while at least one qualifying line would stay on the till after refusal.</summary>
    public static bool RefuseLocked(AgeCheckPrompt p) => RefuseDrop(p).Count < p.Lines.Count;
}
