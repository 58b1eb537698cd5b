using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;

namespace Garvora.Pos.Taking;

/// <summary>Pure state behind the combo configure sheet.
/// No toolkit here: this is the single authority over slot
/// filtering, default choices, required-slot validity, the configure-sheet
/// surcharge and the blocked rows.</summary>
public static class PosComboConfigure
{
    /// <summary>True when the pick asks this sheet — an item with combo
    /// slots.</summary>
    public static bool HasSlots(CdnMenuItem? item)
        => item is not null && PosComboSuggest.SlotsOf(item.ComboSlots).Count > 0;

    /// <summary>The combo sheet opens on Add only for a slotted item with
    /// no variants, addons or modifiers of its own.</summary>
    public static bool AsksOnAdd(CdnMenuItem? item)
        => HasSlots(item)
        && item!.VariantGroups.Count == 0
        && item.Addons.Count == 0
        && item.Modifiers.Count == 0;

    /// <summary>The non-empty item ids a slot offers.</summary>
    private static IEnumerable<string> ChoiceIds(CdnComboSlot slot)
        => (slot.Choices ?? new List<CdnComboChoice>())
            .Select(c => c.ItemId)
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(id => id);

    /// <summary>The default composition: each existing previous pick when
    /// its option still exists and is not blocked, else the slot default,
    /// else the first unblocked option for required slots. The filter is
    /// the controller's <paramref name="blocked"/> predicate.</summary>
    public static IReadOnlyDictionary<string, string> Defaults(
        IReadOnlyList<CdnComboSlot>? slots,
        IReadOnlyList<OrderComboSelection>? previous,
        Func<string?, PosComboBlock?>? blocked = null)
    {
        // Keys are slot ids compared ordinally. A slot is absent from the result when nothing
        // usable can be chosen for it.
        var o = new Dictionary<string, string>(StringComparer.Ordinal);
        // Without a predicate, only empty ids are rejected.
        bool Ok(string? id) => !string.IsNullOrEmpty(id) && blocked?.Invoke(id) is null;
        foreach (CdnComboSlot slot in PosComboSuggest.SlotsOf(slots))
        {
            // A slot whose choices are all missing or have empty ids is skipped entirely.
            var ids = ChoiceIds(slot).ToList();
            if (ids.Count == 0)
            {
                continue;
            }
            // Only the first previous selection for the slot is considered.
            string? prev = previous?.FirstOrDefault(p => p.SlotId == slot.Id)?.ItemId;
            // A previous pick survives only while it is still offered and not blocked. Otherwise
            // the slot default is tried.
            if (prev is not null && ids.Contains(prev) && Ok(prev))
            {
                o[slot.Id] = prev;
                continue;
            }
            string? def = slot.DefaultItemId;
            // An unusable default on an optional slot leaves the slot empty, which is valid,
            // rather than filling it with an arbitrary option.
            if (def is not null && ids.Contains(def) && Ok(def))
            {
                o[slot.Id] = def;
            }
            else if (PosComboSuggest.SlotRequired(slot))
            {
                // The first unblocked option goes in slot order. If every option is blocked, the
                // required slot stays empty and Missing reports it.
                string? first = ids.FirstOrDefault(Ok);
                if (first is not null)
                {
                    o[slot.Id] = first;
                }
            }
        }
        return o;
    }

    /// <summary>Slots the draft leaves invalid — a chosen option no longer on
    /// the slot, a blocked option, or no choice on a required slot — the sheet
    /// lights red and Add stays disabled while any remain.</summary>
    public static IReadOnlyList<string> Missing(
        IReadOnlyList<CdnComboSlot>? slots,
        IReadOnlyDictionary<string, string>? draft,
        Func<string?, PosComboBlock?>? blocked = null)
    {
        var missing = new List<string>();
        foreach (CdnComboSlot slot in PosComboSuggest.SlotsOf(slots))
        {
            // A picked-but-blocked option is NOT valid, a no-longer-on-slot one
            // is NOT valid, an absent REQUIRED choice is NOT valid. An ABSENT
            // OPTIONAL choice is valid: the combo is added without it.
            string? choice = draft?.GetValueOrDefault(slot.Id);
            // A null Choices list means the pick is not offered, so a non-empty pick on such a
            // slot is invalid.
            bool valid = !string.IsNullOrEmpty(choice)
                && (slot.Choices?.Any(c => c.ItemId == choice) ?? false)
                && blocked?.Invoke(choice) is null;
            if (!string.IsNullOrEmpty(choice) && !valid)
            {
                missing.Add(slot.Id); // stale/blocked pick — red until repaired
            }
            else if (string.IsNullOrEmpty(choice) && PosComboSuggest.SlotRequired(slot))
            {
                missing.Add(slot.Id); // absent + required — red
            }
        }
        return missing;
    }

    /// <summary>The configure sheet's surcharge math —
    /// the summed <see cref="PosComboSuggest.ChoiceDelta" /> of the
    /// draft, rounded HALF-UP to cents.</summary>
    public static double DraftSurcharge(
        IReadOnlyList<CdnComboSlot>? slots,
        IReadOnlyDictionary<string, string>? draft)
    {
        double sum = 0;
        foreach (CdnComboSlot slot in PosComboSuggest.SlotsOf(slots))
        {
            string? choice = draft?.GetValueOrDefault(slot.Id);
            if (!string.IsNullOrEmpty(choice))
            {
                // Slots without a draft choice add nothing to the sum.
                sum += PosComboSuggest.ChoiceDelta(slot, choice);
            }
        }
        // Floor(x*100 + 0.5) rounds halves upward: 0.125 becomes 0.13, and -0.125 becomes -0.12.
        return Math.Floor(sum * 100 + 0.5) / 100; // half-up
    }

    /// <summary>Why a slot option is blocked, in this order: not in the
    /// menu → missing; in the menu but off (86'd) → unavailable; RU ∧
    /// alcohol → ru: alcohol; RU ∧ marking → ru: marking.</summary>
    public static PosComboBlock? Block(bool inMenu, bool available, bool isRu, bool ruAlcohol, bool ruMarking)
        => !inMenu ? PosComboBlock.Missing
        : !available ? PosComboBlock.Unavailable
        : isRu && ruAlcohol ? PosComboBlock.RuAlcohol
        : isRu && ruMarking ? PosComboBlock.RuMarking
        : null;

    /// <summary>The one «is this a combo line» test:
    /// combo identity — a configured selection OR a parent that
    /// carries slots — and NEVER a companion's face.
    /// <paramref name="menuItem"/> is the menu index lookup; returning null
    /// for an id is allowed (a line whose item is gone still counts when it
    /// carries selections).</summary>
    public static bool IsCombo(TicketLine l, Func<string, CdnMenuItem?> menuItem)
        => !l.IsCompanion
        && (l.ComboSelections.Count > 0 || HasSlots(menuItem(l.ItemId)));

    /// <summary>The lines the cashier may change in this context: on a new
    /// or draft ticket, a local line not yet added, kitchen-locked or fired;
    /// on a stored order, none.</summary>
    public static bool Editable(TakingUi t, TicketLine l)
        => (t.TargetOrder is null || t.DraftMode)
            ? t.Lines.Any(x => x.LineId == l.LineId) && l.AddedAt is null && !l.KitchenLocked && l.FiredAt is null
            : false;

    /// <summary>The line «⚙ Состав» edits, if any: the selected line when
    /// live and combo; else the newest such line, saved tab first then the
    /// unsaved one.</summary>
    public static TicketLine? TargetLine(TakingUi t, string? selectedLineId, Func<string, CdnMenuItem?> menuItem)
    {
        // On a posted order the unsaved draft tab is not searched.
        bool Committed = t.TargetOrder is not null && !t.DraftMode;
        // A zero-quantity, cancelled or rejected line can never be the target.
        bool Live(TicketLine l) => l.Quantity > 0 && l.WorkflowStatus is not ("cancelled" or "rejected");
        // Saved lines come before unsaved ones, so the backward scan reaches the newest unsaved
        // line before any saved line. On a posted order only saved lines are searched.
        var pool = t.SavedLines.Concat(Committed ? Array.Empty<TicketLine>() : t.Lines).ToList();
        if (selectedLineId is not null)
        {
            // The selected id is looked up only in the pool, so a selected draft line is ignored
            // on a posted order.
            TicketLine? selected = pool.FirstOrDefault(l => l.LineId == selectedLineId);
            if (selected is not null && Live(selected) && IsCombo(selected, menuItem))
            {
                // A selected line that is dead or not a combo falls through to the newest-line
                // scan instead of returning null.
                return selected;
            }
        }
        for (int i = pool.Count - 1; i >= 0; i--)
        {
            if (Live(pool[i]) && IsCombo(pool[i], menuItem))
            {
                return pool[i];
            }
        }
        return null;
    }
}
