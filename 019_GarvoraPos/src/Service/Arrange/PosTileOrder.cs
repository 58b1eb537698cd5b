using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Service.Arrange;

/// <summary>
/// The tile (menu item) ORDER, as saved into pos-settings.json. The order is an ARRAY of
/// item ids; an item not yet ranked (a brand-new SKU) trails the ranked ones.
/// </summary>
public static class PosTileOrder
{
    /// <summary>Reads a saved array; anything odd (not an array, a non-string entry) is skipped.</summary>
    public static IReadOnlyList<string> Read(JsonNode? raw)
    {
        if (raw is not JsonArray array)
        {
            return Array.Empty<string>();
        }

        // Non-array input gives an empty list. Non-string and empty-string entries are skipped, so
        // the result can be shorter than the saved array.
        var list = new List<string>(array.Count);
        foreach (var node in array)
        {
            if (node is JsonValue value
                && value.GetValueKind() == JsonValueKind.String
                && value.GetValue<string>() is { Length: > 0 } id)
            {
                list.Add(id);
            }
        }

        return list;
    }

    /// <summary>The order's rank map — built once, then every lookup is O(1).</summary>
    public static IReadOnlyDictionary<string, int> Ranks(IReadOnlyList<string> order)
    {
        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < order.Count; i++)
        {
            // TryAdd keeps the first rank when an id is duplicated. For ["a","b","a"], "a" ranks
            // 0.
            rank.TryAdd(order[i], i);
        }

        return rank;
    }

    /// <summary>
    /// The category's tiles in tile-arrangement order. Ranked ids lead in the saved order;
    /// the unranked trail in their original order — a new SKU appears at the end, until the
    /// manager ranks it.
    /// </summary>
    public static IReadOnlyList<CdnMenuItem> Sort(
        IReadOnlyList<CdnMenuItem> items,
        IReadOnlyList<string> order)
    {
        // Returns the same instance when nothing can move. Apply relies on this in its
        // ReferenceEquals check.
        if (order.Count == 0 || items.Count < 2)
        {
            return items;
        }

        var rank = Ranks(order);
        return items
            .Select((it, i) => (it, i, r: rank.TryGetValue(it.Id, out var r) ? r : int.MaxValue))
            .OrderBy(x => x.r).ThenBy(x => x.i)
            .Select(x => x.it)
            .ToList();
    }

    /// <summary>
    /// The shown categories with every category's tiles re-ordered by ONE order
    /// (<see cref="Sort"/>); the input list itself when nothing moved.
    /// </summary>
    public static IReadOnlyList<CdnCategory> Apply(
        IReadOnlyList<CdnCategory> shown,
        IReadOnlyList<string> order)
    {
        if (order.Count == 0)
        {
            return shown;
        }

        var changed = false;
        var sorted = new List<CdnCategory>(shown.Count);

        foreach (var category in shown)
        {
            var items = Sort(category.Items, order);
            // An unchanged category keeps its original instance. If no category changed, the
            // caller gets back the very list it passed in.
            if (ReferenceEquals(items, category.Items) || items.SequenceEqual(category.Items))
            {
                sorted.Add(category);
                continue;
            }

            changed = true;
            sorted.Add(category with { Items = items.ToList() });
        }

        return changed ? sorted : shown;
    }

    /// <summary>
    /// The flat tile list across all the given categories, in the tile-arrangement order
    /// (ranked first in their saved order, then the unranked in original order). Deduped by
    /// item id.
    /// </summary>
    public static IReadOnlyList<string> OrderedAll(IEnumerable<CdnCategory> categories, IReadOnlyList<string> order)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var unranked = new List<string>();
        foreach (var category in categories)
        {
            foreach (var item in category.Items)
            {
                // Dedupes across categories: an id keeps the position where it first appears.
                if (seen.Add(item.Id))
                {
                    unranked.Add(item.Id);
                }
            }
        }
        if (order.Count == 0)
        {
            return unranked;
        }

        var rank = Ranks(order);
        return unranked
            .Select((id, i) => (id, i, r: rank.TryGetValue(id, out var r) ? r : int.MaxValue))
            .OrderBy(x => x.r).ThenBy(x => x.i)
            .Select(x => x.id)
            .ToList();
    }

    /// <summary>
    /// Moves a tile from its slot to a target slot — the drop takes the target's position
    /// and pushes the rest along. Same-slot drops and unknown ids are a no-op (null).
    /// </summary>
    public static IReadOnlyList<string>? Move(IReadOnlyList<string> orderedAll, string sourceId, string targetId)
    {
        if (sourceId == targetId)
        {
            return null;
        }

        var next = orderedAll.ToList();
        var from = next.IndexOf(sourceId);
        var to = next.IndexOf(targetId);
        if (from < 0 || to < 0)
        {
            return null;
        }

        // "to" is taken before the removal, so a forward move lands after the target and a
        // backward move lands before it. In [a,b,c,d], moving a onto c gives [b,c,a,d]. Moving d
        // onto b gives [a,d,b,c].
        next.RemoveAt(from);
        next.Insert(to, sourceId);
        return next;
    }

    /// <summary>
    /// Rewrites ONLY the tile order on a pos-settings.json and stamps a strictly newer
    /// updatedAt; every other value in the file is kept. Returns null when the text is not
    /// a JSON object.
    /// </summary>
    public static (string Text, string Rev)? Rewrite(string fileText, IReadOnlyList<string> order, DateTimeOffset now)
    {
        JsonObject root;
        try
        {
            if (JsonNode.Parse(fileText) is not JsonObject obj)
            {
                return null;
            }

            root = obj;
        }
        catch (JsonException)
        {
            return null;
        }

        var prev = root["updatedAt"] as JsonValue;
        // A missing or non-string updatedAt counts as no previous revision.
        var rev = NextRev(prev is { } && prev.GetValueKind() == JsonValueKind.String ? prev.GetValue<string>() : null, now);

        var array = new JsonArray();
        foreach (var id in order)
        {
            array.Add(id);
        }

        // Only these two keys are replaced. All other keys, including ones this app does not know,
        // are written back as they were read.
        root["tileOrder"] = array;
        root["updatedAt"] = rev;
        return (root.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), rev);
    }

    /// <summary>
    /// A revision strictly later than <paramref name="prev"/>, at millisecond resolution
    /// (.fffZ, so lexicographic order is chronological). When the clock is not past
    /// <paramref name="prev"/>, the revision advances one millisecond beyond it.
    /// </summary>
    /// <param name="now">The save instant.</param>
    public static string NextRev(string? prev, DateTimeOffset now)
    {
        var t = now.ToUniversalTime();
        // Truncates to whole milliseconds, so 12:00:00.5009 becomes 12:00:00.500. This matches the
        // .fff format and keeps the comparison below exact.
        t = new DateTimeOffset(t.Ticks - t.Ticks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
        // If prev cannot be parsed it is ignored, and the clock alone decides the revision.
        if (prev is not null
            && DateTimeOffset.TryParse(
                prev,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var p)
            && t <= p)
        {
            // Previous revision 12:00:00.500Z with the clock at or behind it gives 12:00:00.501Z.
            t = p.AddMilliseconds(1);
        }

        return t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }
}
