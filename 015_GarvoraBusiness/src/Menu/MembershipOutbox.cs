using System.Text.Json.Nodes;

namespace Garvora.Business.Menu;

/// One queued intent to say whether an ITEM at one location is in a CUSTOMER MENU (see
/// <see cref="CustomMenu"/>). Successive toggles of the same (owner, item, location) collapse into one
/// (<see cref="MembershipOutbox.Merge"/>), with <see cref="WasMember"/> latched at the first queued state.
public sealed record QueuedMembership
{
    public required string ItemId { get; init; }
    public string Owner { get; init; } = "";
    public string Name { get; init; } = "";
    public string? CategoryId { get; init; }

    /// The location-priced row the toggle targets.
    public required string LocationId { get; init; }
    public bool Member { get; init; }
    public bool WasMember { get; init; }
    public double? RestorePrice { get; init; }
    public long QueuedAtMs { get; init; }
}

/// Pure decisions over the membership queue, plus its wire codec.
public static class MembershipOutbox
{
    /// ITEM × OWNER × LOCATION, exactly — two queued intents with the same item but a DIFFERENT
    /// location are different intents.
    static bool Same(QueuedMembership a, QueuedMembership b) =>
        a.ItemId == b.ItemId && a.Owner == b.Owner && a.LocationId == b.LocationId;

    /// One more toggle of the same (owner, item, location), coalesced against whatever was queued before:
    /// the LATEST desired state wins, [QueuedMembership.WasMember] and the queue time stay those of the
    /// FIRST queued intent, and [QueuedMembership.RestorePrice] is the newer one when it names one, else
    /// the prior one.
    public static QueuedMembership Merge(QueuedMembership? old, QueuedMembership newer) =>
        old is not null && Same(old, newer)
            ? newer with { WasMember = old.WasMember, RestorePrice = newer.RestorePrice ?? old.RestorePrice, QueuedAtMs = old.QueuedAtMs }
            : newer;

    /// Coalesced back down to its ORIGINAL state (current == original): nothing left to apply.
    public static bool IsNoop(QueuedMembership q) => q.Member == q.WasMember;

    /// Append-or-coalesce into [list]: the same (owner, item, location) present already merges via
    /// [Merge] rather than stacking, and is dropped when the result is a no-op. Pure.
    public static IReadOnlyList<QueuedMembership> Enqueue(IReadOnlyList<QueuedMembership> list, QueuedMembership q)
    {
        // Enqueue keeps at most one entry per key, so the first match is the only one to merge
        // with.
        var merged = Merge(list.FirstOrDefault(x => Same(x, q)), q);
        // The old entry is taken out and the merged one is appended, so a re-toggled key moves to
        // the end of the queue.
        var kept = list.Where(x => !Same(x, q)).ToList();
        // With WasMember false, toggling on and then off gives Member false, which is a no-op, so
        // the key leaves the queue entirely.
        if (!IsNoop(merged)) kept.Add(merged);
        return kept;
    }

    /// The queued desired `Member` of (owner, item, location), or null when none is queued. Pure.
    public static bool? Pending(IReadOnlyList<QueuedMembership> list, string owner, string itemId, string locationId) =>
        list.FirstOrDefault(x => x.Owner == owner && x.ItemId == itemId && x.LocationId == locationId)?.Member;

    /// What a queued membership intent is owed against the canonical per-location prices:
    /// [Stale] when queued more than 12 hours ago; [Conflict] when there are no canonical location
    /// rows and the intent is to remove; [Send] when the location's membership differs from the
    /// queued Member; [Already] otherwise.
    public static MenuOutbox.Verdict VerdictOf(QueuedMembership q, IReadOnlyDictionary<string, double> canonLocationPrices, long nowMs)
    {
        // 43,200,000 ms is 12 hours, and the test is strict: queued at 0, now at 43,200,000 is not
        // stale, while 43,200,001 is. This runs first, so an old intent is Stale even when it
        // would also be a Conflict.
        if (nowMs - q.QueuedAtMs > 43_200_000L) return MenuOutbox.Verdict.Stale;
        // Only a removal with no rows is a conflict; an add with no rows falls through to the
        // membership check.
        if (canonLocationPrices.Count == 0 && !q.Member) return MenuOutbox.Verdict.Conflict;
        if (!MenuMembership.Satisfied(canonLocationPrices, q.LocationId, q.Member)) return MenuOutbox.Verdict.Send;
        return MenuOutbox.Verdict.Already;
    }

    /// The queue as a JSON array, optionals left out when absent.
    public static string Encode(IEnumerable<QueuedMembership> list)
    {
        var arr = new JsonArray();
        foreach (var q in list)
        {
            var o = new JsonObject { ["itemId"] = q.ItemId, ["owner"] = q.Owner, ["name"] = q.Name };
            if (q.CategoryId is not null) o["categoryId"] = q.CategoryId;
            o["locationId"] = q.LocationId;
            o["member"] = q.Member;
            o["wasMember"] = q.WasMember;
            if (q.RestorePrice is { } restorePrice) o["restorePrice"] = restorePrice;
            // Always written, because the stale check in VerdictOf depends on it.
            o["queuedAtMs"] = q.QueuedAtMs;
            arr.Add(o);
        }
        return arr.ToJsonString();
    }

    /// The queue back from [Encode]'s text; an entry without an item id or location id is skipped.
    public static IReadOnlyList<QueuedMembership> Decode(string text)
    {
        var list = new List<QueuedMembership>();
        foreach (var o in OfflineQueueJson.Objects(text))
        {
            var itemId = Data.Wire.Str(o, "itemId");
            // Item id and location id are both part of the coalescing key, so an entry missing
            // either cannot be matched and is dropped.
            if (itemId is null) continue;
            var locationId = Data.Wire.Str(o, "locationId");
            if (locationId is null) continue;
            list.Add(new QueuedMembership
            {
                ItemId = itemId,
                Owner = Data.Wire.Str(o, "owner") ?? "",
                Name = Data.Wire.Str(o, "name") ?? "",
                CategoryId = Data.Wire.Str(o, "categoryId"),
                LocationId = locationId,
                Member = Data.Wire.Bool(o, "member"),
                WasMember = Data.Wire.Bool(o, "wasMember"),
                RestorePrice = Data.Wire.Dbl(o, "restorePrice"),
                QueuedAtMs = Data.Wire.Lng(o, "queuedAtMs") ?? 0,
            });
        }
        return list;
    }
}
