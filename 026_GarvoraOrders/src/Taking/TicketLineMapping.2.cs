/*
 * Converts an order item into a ticket line. Missing collections become empty, blank strings and
 * non-positive course or guest numbers become null, and unset flags become false. Combo selections
 * keep only entries with both a slot and an item. When none of them carries a price delta, the
 * share of the unit price not covered by the listed component prices is attached to the first
 * selection.
 */
using Garvora.Core.Models;
using Garvora.Orders.Tickets;

namespace Garvora.Orders.Taking;

public static class TicketLineMapping
{
    public static TicketLine ToTicketLine(this OrderItem i) => new()
    {
        LineId      = i.LineId,
        ItemId      = i.ItemId,
        Name        = i.ItemName ?? i.ItemId,
        Quantity    = i.Quantity,
        SoldByWeight = i.SoldByWeight ?? false,
        ItemPrice   = i.ItemPrice,
        Variants    = i.Variants      ?? [],
        VariantPrices = i.VariantPrices ?? [],
        Addons      = i.Addons        ?? [],
        AddonPrices = i.AddonPrices   ?? [],
        Modifiers   = i.Modifiers?.Where(kv => kv.Value.Count > 0)
                           .ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value) ?? [],
        ModifierPrices = i.ModifierPrices ?? [],
        ModifierPrefixes = i.ModifierPrefixes?.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                          .ToDictionary(kv => kv.Key, kv => kv.Value) ?? [],
        WorkflowStatus    = i.WorkflowStatus ?? "new",
        InputValues       = i.InputValues    ?? [],
        ComboSelections   = i.ComboPicks(),
        Note              = i.Note,
        Course            = i.Course is > 0 ? i.Course : null,
        Held              = i.Held ?? false,
        GuestNo           = i.GuestNo is > 0 ? i.GuestNo : null,
        VariantId         = string.IsNullOrWhiteSpace(i.VariantId) ? null : i.VariantId,
        KitchenLocked     = i.Locked ?? false,
        FiredAt           = string.IsNullOrWhiteSpace(i.FiredAt) ? null : i.FiredAt,
        AddedAt           = string.IsNullOrWhiteSpace(i.AddedAt) ? null : i.AddedAt,
        ParentLineId      = string.IsNullOrWhiteSpace(i.ParentLineId) ? null : i.ParentLineId,
    };

    public static IReadOnlyList<OrderComboSelection> ComboPicks(this OrderItem i)
    {
        var chosen = (i.ComboSelections ?? [])
            .Where(c => !string.IsNullOrWhiteSpace(c.SlotId) && !string.IsNullOrWhiteSpace(c.ItemId))
            .ToList();
        // Returns as-is when there is nothing to price, when a delta is already set, or when
        // quantity is zero or below, which also guards the division below.
        if (chosen.Count == 0 || chosen.Any(c => c.PriceDelta is not null) || i.Quantity <= 0d)
            return chosen;

        var dishPrice = i.ItemPrice
                        + (i.VariantPrices?.Values.Sum() ?? 0d)
                        + (i.Addons ?? []).Sum(a => i.AddonPrices?.GetValueOrDefault(a) ?? 0d)
                        + (i.ModifierPrices?.Values.Sum() ?? 0d)
                        + (i.InputValues ?? []).Sum(iv => iv.PriceDelta ?? 0d);
        // Example: TotalPrice 25 and Quantity 2 give a unit price of 12.5; with dishPrice 11.5 the
        // residual is 1.00.
        var residual = Math.Round(i.TotalPrice / i.Quantity - dishPrice, 2, MidpointRounding.AwayFromZero);
        // A residual of zero or less leaves every delta null. chosen is a new list, so the item's
        // own selections are not changed.
        if (residual > 0) chosen[0] = chosen[0] with { PriceDelta = residual };
        return chosen;
    }
}
