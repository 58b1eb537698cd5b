/*
 * Keeps the client-side optimistic view of order lines. The records describe pending changes to a
 * line, keyed by lineId, each with an expiry. WithItemOverrides lays the pending changes over the
 * latest server order. PrunedOverrides, given a fresh server read, drops the changes the server
 * now shows or that have expired. DetectReadyTransition keeps a per-line memory of the last seen
 * status in a caller-owned dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Core.Json;
using Garvora.Core.Models;

namespace Garvora.Orders.State;

/// Hold flip: the held flag of one line.
public sealed record ItemHeldOverride(bool Held, long ExpiresAt) : ItemOverride(ExpiresAt);

/// A whole line: it replaces the server line with the same lineId, or is appended
/// while the server does not have that line yet.
public sealed record ItemUpsertOverride(OrderItem Item, long ExpiresAt) : ItemOverride(ExpiresAt);

/// Drops the line from the overlay until the server no longer has it.
public sealed record ItemRemoveOverride(long ExpiresAt) : ItemOverride(ExpiresAt);

/// <summary>
/// Pure helpers. All state lives in the dictionaries and orders the caller passes in.
/// </summary>
public static class OrdersStateLogic
{
    /// <summary>
    /// Track each line's last workflow status and report when it flips into or out of ready.
    /// A line first seen as ready is not a transition.
    /// </summary>
    public static ReadyTransition? DetectReadyTransition(
        Dictionary<string, string?> lastItemStatus, string orderId, string? lineId, string? status)
    {
        // A null lineId gives the key "orderId:", so all such lines of one order share one entry.
        var key = orderId + ":" + lineId;
        // previous is null both for a line not seen before and for a line whose stored status was
        // null.
        lastItemStatus.TryGetValue(key, out var previous);
        // Stored before deciding, so the memory always advances, even when no transition is
        // reported.
        lastItemStatus[key] = status;

        // Examples: "cooking" then "ready" gives BecameReady. Unseen then "ready" gives null.
        // "ready" then "served" gives LeftReady, and so does "ready" then null.
        return status == "ready" && previous is not null && previous != "ready"
            ? ReadyTransition.BecameReady
            : previous == "ready" && status != "ready"
                ? ReadyTransition.LeftReady
                : null;
    }

    /// <summary>
    /// The optimistic overlay: flip lock/complete + status on a matching server item, apply
    /// held flips, drop removed lines, overlay whole lines (replacing by lineId or appending unseen
    /// ones, the way the client keeps its own pending placeholder until the server echo lands).
    /// </summary>
    public static OrderFile WithItemOverrides(this OrderFile order, IReadOnlyDictionary<string, ItemOverride> overrides)
    {
        // With no overrides, the same order instance is returned, with no copy made.
        if (overrides.Count == 0) return order;

        // The set of server lineIds, used below to pick upserts for lines the server lacks.
        var existing = order.Items.Select(i => i.LineId).ToHashSet();
        var items = new List<OrderItem>();
        foreach (var item in order.Items)
        {
            // A line without an override falls to the default case and keeps the server item.
            switch (overrides.GetValueOrDefault(item.LineId))
            {
                case ItemStatusOverride o:
                    // A status override replaces three fields at once, so Locked and Completed
                    // always follow the override, not the server.
                    items.Add(item with { WorkflowStatus = o.WorkflowStatus, Locked = o.Locked, Completed = o.Completed });
                    break;
                case ItemHeldOverride o:
                    items.Add(item with { Held = o.Held });
                    break;
                case ItemUpsertOverride u:
                    // The whole server line is replaced by the override's line, whatever fields
                    // differ.
                    items.Add(u.Item);
                    break;
                case ItemRemoveOverride:
                    // The line is simply not added, which hides it from the overlay.
                    break;
                default:
                    items.Add(item);
                    break;
            }
        }
        // Upserts for lines the server does not have yet are appended after all server lines.
        // Other override kinds for unknown lines are ignored.
        items.AddRange(overrides.Where(kv => !existing.Contains(kv.Key)).Select(kv => kv.Value).OfType<ItemUpsertOverride>().Select(u => u.Item));

        // Only Items changes. Every other field of the order comes from the server copy.
        return order with { Items = items };
    }

    /// <summary>
    /// Decide which overrides survive a fresh server read: keep unexpired ones until the
    /// server finally shows the change (different status / held flag / upsert line / removal).
    /// </summary>
    public static IReadOnlyDictionary<string, ItemOverride> PrunedOverrides(OrderFile server, IReadOnlyDictionary<string, ItemOverride> overrides, long now)
    {
        // An empty map is returned as the same instance.
        if (overrides.Count == 0) return overrides;
        return overrides
            .Where(kv =>
            {
                // An override expiring exactly at now survives this pass.
                if (kv.Value.ExpiresAt < now) return false;
                // Matches the first server line with this lineId.
                var sitem = server.Items.FirstOrDefault(i => i.LineId == kv.Key);
                // Status and held overrides survive only while the server line exists and still
                // differs, with a null server held flag counted as false. Upserts survive until an
                // identical line appears. Removals survive while the line is still there. Any
                // other kind is dropped.
                return kv.Value switch
                {
                    ItemStatusOverride o => sitem is not null && sitem.WorkflowStatus != o.WorkflowStatus,
                    ItemHeldOverride o => sitem is not null && (sitem.Held ?? false) != o.Held,
                    ItemUpsertOverride u => sitem is null || !SameLine(sitem, u.Item),
                    ItemRemoveOverride => sitem is not null,
                    _ => false,
                };
            })
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>
    /// Equality is by serialized JSON, so any field difference keeps an upsert override alive until
    /// it expires.
    /// </summary>
    private static bool SameLine(OrderItem a, OrderItem b) =>
        GarvoraJson.Serialize(a) == GarvoraJson.Serialize(b);
}
