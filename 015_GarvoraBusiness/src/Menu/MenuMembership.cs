namespace Garvora.Business.Menu;

using System.Text.Json.Nodes;

/// <summary>
/// Location-scope membership as ONE pure transform. locationPrices is
/// the authority: empty = shared everywhere, non-empty = exactly the listed
/// locations. The property editor derives its tri-state from exactly this
/// state() rule -- no second state in the editor.
/// </summary>
public static class MenuMembership
{
    /// <summary>
    /// Minimum spacing between writes, used by WriteDelay. With a last write at 10000 and now
    /// 20000, the wait is 10000 + 15000 - 20000 = 5000. The clamp keeps the result within 0..15000,
    /// so a clock reading earlier than the last write never waits longer than one gap.
    /// </summary>
    public const long WriteGapMs = 15000L;

    /// <summary>
    /// An empty map means Shared for any locationId, including null. On a non-empty map, a null
    /// locationId is NotMember.
    /// </summary>
    public static Membership State(IReadOnlyDictionary<string, double> locationPrices, string locationId)
        => locationPrices.Count == 0 ? Membership.Shared
           : locationId != null && locationPrices.ContainsKey(locationId)
               ? Membership.Member : Membership.NotMember;

    /// <summary>Member: own price = restore price if given, else base (0 when none).
    /// NotMember: key REMOVED (null marker) -- every other location's price
    /// survives untouched.</summary>
    public static IReadOnlyDictionary<string, double?> Patch(string locationId, bool member,
        double? basePrice, double? restorePrice = null)
    {
        var p = new Dictionary<string, double?>();
        // The null value is the removal marker that Merge acts on. A given restorePrice wins even
        // when it is 0.
        p[locationId] = member ? (restorePrice ?? basePrice.GetValueOrDefault()) : null;
        return p;
    }

    public static IReadOnlyDictionary<string, double> Merge(
        IReadOnlyDictionary<string, double> @base, IReadOnlyDictionary<string, double?> patch)
    {
        // Copies, so the caller's map is not mutated. Keys absent from the patch keep their
        // prices.
        var m = new Dictionary<string, double>(@base);
        // Removing the only remaining key leaves an empty map, which State reads as Shared
        // everywhere. RemovesLast detects that case.
        foreach (var (key, price) in patch)
            if (price != null) m[key] = (double)price; else m.Remove(key);
        return m;
    }

    public static JsonObject UpdatesOf(IReadOnlyDictionary<string, double> merged)
    {
        var lp = new JsonObject();
        // Sends the whole merged map, not only the patched key.
        foreach (var (key, price) in merged) lp[key] = price;
        return new JsonObject { ["locationPrices"] = lp };
    }

    /// <summary>True when this location is the one remaining entry.</summary>
    public static bool RemovesLast(IReadOnlyDictionary<string, double> locationPrices, string locationId)
        => locationPrices.Count == 1 && locationPrices.ContainsKey(locationId);

    /// <summary>Rule per location: present <=> member-checked.</summary>
    public static bool Satisfied(IReadOnlyDictionary<string, double> canon, string locationId, bool member)
        => canon.ContainsKey(locationId) == member;

    /// <summary>Satisfied AND, when the snapshot names a locations set for this
    /// location, also present-there == member (independently verifiable).</summary>
    public static bool Landed(IReadOnlyDictionary<string, double> locationPrices,
        IReadOnlyList<string>? locations, string locationId, bool member)
        => Satisfied(locationPrices, locationId, member)
           && (locations is null || locations.Count == 0 || locations.Contains(locationId) == member);

    /// <summary>The wait before the next write so that writes are at least
    /// WriteGapMs apart; 0 when there was no previous write.</summary>
    public static long WriteDelay(long? lastWriteMs, long nowMs)
        => lastWriteMs is long t ? Math.Clamp(t + WriteGapMs - nowMs, 0L, WriteGapMs) : 0L;

    /// <summary>The form takes the merged state. The INSPECTOR shows what the item
    /// really is now -- when the form carries no other edit, that is the committed
    /// state itself; otherwise the patch is applied to the form's draft.</summary>
    public static (IReadOnlyDictionary<string, double> LocationPrices,
        IReadOnlyDictionary<string, double> Inspector) SyncEditor(
        IReadOnlyDictionary<string, double> original, IReadOnlyDictionary<string, double> draft,
        IReadOnlyDictionary<string, double> merged,
        IReadOnlyDictionary<string, double?>? patch)
        => (merged, SameMap(draft, original) ? merged : Merge(draft, patch!));

    /// <summary>
    /// Order-independent comparison with exact double equality.
    /// </summary>
    private static bool SameMap(IReadOnlyDictionary<string, double> a, IReadOnlyDictionary<string, double> b)
        => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v == kv.Value);

    /// <summary>A null price marks an existing line with 0. On an empty map the
    /// new price starts from every active location at 0.</summary>
    public static IReadOnlyDictionary<string, double> SetLocationPrice(
        IReadOnlyDictionary<string, double> map,
        string locationId, double? price, IEnumerable<string> activeLocationIds)
    {
        // A null price on a missing key returns the same instance unchanged.
        if (price == null)
            return map.ContainsKey(locationId)
                ? new Dictionary<string, double>(map) { [locationId] = 0 } : map;
        // An empty map means shared. Pricing one location alone would make the dish exclusive to
        // it.
        if (map.Count == 0)
        {
            // Listing every active location keeps them as members. Active {a,b,c} with b=12 gives
            // {a:0,b:12,c:0}. Duplicate ids make ToDictionary throw.
            var baseline = activeLocationIds.ToDictionary(id => id, _ => 0.0);
            baseline[locationId] = price.Value;
            return baseline;
        }
        return new Dictionary<string, double>(map) { [locationId] = price.Value };
    }

    /// <summary>The restore value, or null when the location has no OWN positive
    /// price.</summary>
    public static double? OwnPrice(IReadOnlyDictionary<string, double> map, string locationId)
        => map.TryGetValue(locationId, out var p) && p > 0 ? p : null;
}
