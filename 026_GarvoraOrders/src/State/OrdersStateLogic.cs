namespace Garvora.Orders.State;

using System.Collections.Generic;
using System.Linq;
using Garvora.Core.Json;
using Garvora.Core.Models;

// Pure state steps for the live orders view.
public static class OrdersStateLogic
{
    // Records the line's latest status and reports whether it just became ready or left ready.
    public static ReadyTransition? DetectReadyTransition(
        Dictionary<string, string> lastItemStatus, string orderId, string lineId, string status)
    {
        var key = orderId + ":" + lineId;
        // The key joins order and line ids, so one dictionary can track lines across every order.
        lastItemStatus.TryGetValue(key, out var previous);
        lastItemStatus[key] = status;
        // A line seen for the first time reports nothing, even if it is already ready; only a
        // change from a recorded non-ready status counts.
        if (status == "ready" && previous is not null && previous != "ready")
        {
            return ReadyTransition.BecameReady;
        }

        // A repeated status, including ready after ready, reports null.
        return previous == "ready" && status != "ready" ? ReadyTransition.LeftReady : null;
    }

    // A server order with this client's pending per-line overrides laid over it: status and
    // held edits, replaced lines, removed lines, and inserts of lines the server lacks.
    public static OrderFile WithItemOverrides(
        this OrderFile order, IReadOnlyDictionary<string, ItemOverride> overrides)
    {
        if (overrides.Count == 0)
        {
            // The same instance comes back, so callers can skip work when nothing is pending.
            return order;
        }

        // Server lineIds, used below to tell optimistic inserts from replacements.
        var existing = order.Items.Select(i => i.LineId).ToHashSet();
        var items = new List<OrderItem>();
        foreach (var it in order.Items)
        {
            // No override yields null, which falls to the default branch and keeps the server line
            // unchanged.
            switch (overrides.GetValueOrDefault(it.LineId))
            {
                case ItemStatusOverride st:
                    items.Add(it with
                    {
                        WorkflowStatus = st.WorkflowStatus, Locked = st.Locked, Completed = st.Completed,
                    });
                    break;
                case ItemHeldOverride hd:
                    items.Add(it with { Held = hd.Held });
                    break;
                case ItemUpsertOverride up:
                    items.Add(up.Item);
                    break;
                case ItemRemoveOverride:
                    break; // removed optimistically
                default: items.Add(it); break;
            }
        }

        // Only upserts can add lines; status, held or remove overrides for a lineId the server
        // lacks are ignored. Inserts follow the server lines in the dictionary's enumeration
        // order.
        items.AddRange(overrides
            .Where(kv => !existing.Contains(kv.Key))
            .Select(kv => kv.Value)
            .OfType<ItemUpsertOverride>().Select(u => u.Item)); // optimistic inserts
        return order with { Items = items };
    }

    // Drops expired overrides and ones the server has caught up with: a status/held edit
    // once the server's line matches, an upsert that serialized identically to the server's
    // version of the same lineId, a remove once the lineId is gone. Matching is by lineId.
    public static IReadOnlyDictionary<string, ItemOverride> PrunedOverrides(
        OrderFile server, IReadOnlyDictionary<string, ItemOverride> overrides, long now)
    {
        if (overrides.Count == 0)
        {
            return overrides;
        }

        return overrides
            .Where(kv =>
            {
                // An override whose ExpiresAt equals now is still kept.
                if (kv.Value.ExpiresAt < now) { return false; }
                var saved = server.Items.FirstOrDefault(i => i.LineId == kv.Key);
                // Status and held overrides are also dropped once the server no longer has the
                // line. Only WorkflowStatus decides for a status override; Locked and Completed
                // are not compared. A null server Held counts as false.
                return kv.Value switch
                {
                    ItemStatusOverride st => saved is not null && saved.WorkflowStatus != st.WorkflowStatus,
                    ItemHeldOverride hd => saved is not null && saved.Held.GetValueOrDefault() != hd.Held,
                    ItemUpsertOverride up => saved is null || !SameLine(saved, up.Item),
                    ItemRemoveOverride => saved is not null,
                    _ => false,
                };
            })
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    // Serialized-form equality.
    private static bool SameLine(OrderItem a, OrderItem b)
    {
        // Any difference in a serialized field keeps the upsert until it expires.
        return GarvoraJson.Serialize(a) == GarvoraJson.Serialize(b);
    }
}
