using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>Optimistic ready→served overlay (mirrors WAITER_APP.md §10 + the web's ServedMark
/// contract). When marking an item served, capture the order as it is on screen and remember the
/// item's ready-unit count plus the pending selection as the baseline. A later snapshot is
/// reconciled against that baseline: every ready unit the snapshot already shows as gone consumes
/// one pending mark, and the remaining marks flip further ready units of the same item to served,
/// so no sibling line of the same menu item stays ready in the list while another shows served.
/// The snapshot is the source of truth; expired marks are dropped.</summary>
public static class ServedOverlay
{
    /// <summary>The given item's NOT-yet-served ("ready") units in <paramref name="o"/>.</summary>
    private static int ReadyOf(OrderSummary o, string itemId)
    {
        return o.ItemIds.Count(r => r.Id == itemId && r.S == "ready");
    }

    /// <summary>Re-apply pending marks over a fresh snapshot (expired ones are dropped).
    /// <paramref name="now"/> is a Unix-ms instant; deterministic — no clock read.</summary>
    public static (IReadOnlyList<OrderSummary> Orders, IReadOnlyList<ServedMark> Marks) Apply(
        IReadOnlyList<OrderSummary> orders, IReadOnlyList<ServedMark> marks, long now)
    {
        // Marks at or past their expiry instant are dropped, so a mark whose ExpiresAt equals now
        // no longer applies.
        var active = marks.Where(m => m.ExpiresAt > now).ToList();
        if (active.Count == 0)
        {
            return (orders, Array.Empty<ServedMark>());
        }

        // Duplicate order ids in the snapshot: the last row wins.
        var byOrder = orders.GroupBy(o => o.OrderId).ToDictionary(g => g.Key, g => g.Last());

        // Per (order, item): the most generous (highest) captured baseline wins.
        var byBase = active.GroupBy(m => (m.OrderId, m.ItemId))
            .Select(g => (Order: g.Key.OrderId, Item: g.Key.ItemId,
                          Base: g.Max(m => m.BaselineReady)))
            .ToList();

        // Marks already reflected by the snapshot (ready units gone since the baseline) are
        // consumed; the rest stay pending.
        var extra = new List<ServedMark>();
        foreach (var (order, item, baseReady) in byBase)
        {
            // An order missing from the snapshot keeps none of its marks, so they vanish from the
            // returned list.
            if (!byOrder.TryGetValue(order, out var shown))
            {
                continue;
            }

            // Example: baseline 3, snapshot shows 1 ready, so 2 marks are consumed and any beyond
            // the first two stay pending. The floor at 0 keeps new ready units from adding marks.
            var revealed = Math.Max(0, baseReady - ReadyOf(shown, item));
            extra.AddRange(active
                .Where(m => m.OrderId == order && m.ItemId == item)
                .Skip(revealed));
        }

        // When every mark is consumed, the snapshot is returned unchanged along with an empty mark
        // list.
        if (extra.Count == 0)
        {
            return (orders, Array.Empty<ServedMark>());
        }

        var pending = extra.GroupBy(m => (m.OrderId, m.ItemId))
            .ToDictionary(g => g.Key, g => g.Count());

        var merged = orders.Select(o =>
        {
            // Orders with no pending mark are returned as the same instance, untouched.
            if (!pending.Keys.Any(k => k.OrderId == o.OrderId))
            {
                return o;
            }

            var left = pending.Where(kv => kv.Key.OrderId == o.OrderId)
                .ToDictionary(kv => kv.Key.ItemId, kv => kv.Value);
            return o with
            {
                ItemIds = o.ItemIds.Select(r =>
                {
                    // Each pending count flips at most that many ready rows of the item, in row
                    // order; served rows and other items pass through.
                    if (!left.TryGetValue(r.Id, out var d) || d <= 0 ||
                        r.S != "ready")
                    {
                        return r;
                    }

                    left[r.Id] = d - 1;
                    return r with { S = "served" };
                }).ToList()
            };
        }).ToList();
        // Only the still-pending marks are returned, so the caller's next Apply works from the
        // reduced set.
        return (merged, extra);
    }

    /// <summary>One overlay mark for taking <paramref name="shown"/> (the order as rendered)
    /// item <paramref name="itemId"/>. <paramref name="pendingForItem"/> is the item's
    /// un-flipped count in the user's pending selection;
    /// <paramref name="now"/> and <paramref name="ttlMs"/> are instants/durations in Unix ms —
    /// this is a pure value function, no clock read.</summary>
    public static ServedMark Mark(OrderSummary shown, string itemId, int pendingForItem,
        long now, long ttlMs)
    {
        // The baseline counts units already flipped in the user's pending selection as still
        // ready, so the server's later removal of them is counted as consumption.
        return new ServedMark(shown.OrderId, itemId,
            ReadyOf(shown, itemId) + pendingForItem, now + ttlMs);
    }

    /// <summary>Flip exactly ONE not-yet-served ("ready") unit of the item in the order.</summary>
    public static OrderSummary FlipOne(OrderSummary o, string itemId)
    {
        // The flag stops the flip after the first matching ready row; later rows of the item stay
        // as they are.
        var done = false;
        return o with
        {
            ItemIds = o.ItemIds.Select(r =>
            {
                if (done || r.Id != itemId || r.S != "ready")
                {
                    return r;
                }

                done = true;
                return r with { S = "served" };
            }).ToList()
        };
    }
}
