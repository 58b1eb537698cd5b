using System.Buffers;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Service.Upsell;

/// <summary>
/// Give-back upsell. The server picks the suggestions (related → crossSell →
/// copurchase → empty); the till only resolves them against its catalog. Display-only:
/// like the discount preview it has no authority over what is billed — that is always
/// the server. No confirmed sale touches this.
/// </summary>
public sealed record UpsellSuggestion(
    string ItemId,
    string Name,
    double Price,
    /// <summary><see cref="PosUpsell.SourceRelated"/>, <see cref="PosUpsell.SourceCrossSell"/> or <see cref="PosUpsell.SourceCopurchase"/>.</summary>
    string Source);

/// <summary>A resolved catalog answer: what to call the item and whether it can be served now.</summary>
public sealed record UpsellItem(string Id, string Name, double Price, bool Available);

/// <summary>One co-purchase candidate with the server's normalised score (0..1).</summary>
public sealed record CopurchaseEntry(string ItemId, double Score);

/// <summary>
/// The ticket line(s) that made an item become an upsell anchor. <see cref="LineIds"/>
/// is the set whose <i>every</i> id is now gone, at which point the anchor is too.
/// </summary>
public sealed record UpsellAnchor(string ItemId, IReadOnlyList<string> LineIds);

public static class PosUpsell
{
    public const string SourceRelated = "related";
    public const string SourceCrossSell = "crossSell";
    public const string SourceCopurchase = "copurchase";

    /// <summary>Carousel size — "2–3". Tier ordering, not this constant, is what decides relevance.</summary>
    public const int DefaultLimit = 3;

    /// <summary>
    /// The two menu-side tiers live as unknown fields on the CDN item, read here rather than on the
    /// typed contract. Absent or not an array both mean "no suggestions".
    /// </summary>
    public static IReadOnlyList<string> Related(CdnMenuItem item)
        => Ids(item, SourceRelated);

    public static IReadOnlyList<string> CrossSell(CdnMenuItem item)
        => Ids(item, SourceCrossSell);

    private static IReadOnlyList<string> Ids(CdnMenuItem item, string key)
    {
        // A null field map, a missing key and a non-array value all give an empty list.
        if (item.UnknownFields?.TryGetValue(key, out var value) != true || value.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var ids = new List<string>();
        foreach (var element in value.EnumerateArray())
        {
            // Non-string and empty entries are skipped. Duplicates are kept here, because Pick
            // removes them.
            if (element.ValueKind != JsonValueKind.String) continue;
            var id = element.GetString();
            if (!string.IsNullOrEmpty(id)) ids.Add(id!);
        }
        return ids;
    }

    /// <summary>
    /// Up to <paramref name="limit"/> available, not-already-given items — related first, then
    /// crossSell, then copurchase. <paramref name="catalog"/> resolves an id; an unknown id is
    /// dropped here and no item is ever invented on the till. Pure: no clock, no side effects, so
    /// it is testable apart from the screen.
    /// </summary>
    public static IReadOnlyList<UpsellSuggestion> Pick(
        string itemId,
        IReadOnlyList<string> related,
        IReadOnlyList<string> crossSell,
        IEnumerable<string> ticketItemIds,
        IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>? copurchase,
        Func<string, UpsellItem?> catalog,
        int limit = DefaultLimit)
    {
        // A negative limit is treated as zero, which yields no suggestions.
        limit = Math.Max(0, limit);
        if (limit == 0) return Array.Empty<UpsellSuggestion>();

        // The anchor itself is never its own upsell, and nothing already on the ticket is a
        // "give back": you are completing an order, not cross-selling what you just served.
        var seen = new HashSet<string>(StringComparer.Ordinal) { itemId };
        // A null ticket list is read as an empty ticket.
        foreach (var id in ticketItemIds ?? Array.Empty<string>()) seen.Add(id);

        var output = new List<UpsellSuggestion>();
        bool Take(string id, string source)
        {
            // The id is marked as seen before the catalog check, so an id that is unknown or
            // unavailable in one tier is not looked up again in a later tier. Duplicates across
            // tiers collapse to the first tier that names them.
            if (string.IsNullOrEmpty(id) || !seen.Add(id)) return false;
            var target = catalog(id);
            if (target is null || !target.Available) return false;
            output.Add(new UpsellSuggestion(target.Id, target.Name, target.Price, source));
            // Returning true stops every remaining tier at once, so the related tier alone can
            // fill the whole carousel.
            return output.Count >= limit;
        }

        foreach (var id in related)
            if (Take(id, SourceRelated)) return output;
        foreach (var id in crossSell)
            if (Take(id, SourceCrossSell)) return output;

        // Copurchase walks best score first — highest-signal evidence wins.
        var tiered = copurchase?.GetValueOrDefault(itemId);
        if (tiered is not null)
            foreach (var entry in tiered.OrderByDescending(x => x.Score))
                if (Take(entry.ItemId, SourceCopurchase)) return output;

        return output;
    }

    /// <summary>
    /// Keep the suggestions and the anchor the ticket still deserves, and drop the rest — pure, so it is
    /// testable apart from the screen.
    ///
    /// <para>The anchor's <c>LineIds</c> is a SET: it retires only once <i>every</i> one of those lines is
    /// gone (<i>"Void the specific branch you added, not merely 'is copurchase-based'"</i>). For a unit
    /// decrement of a MULTI-unit line there is still a unit on the ticket under every one of the same ids, so
    /// the anchor is kept — the suggestions stand by them. A STALE anchor keeps its whole old set, so removing
    /// branch A can never be claimed just because an unrelated branch B exists.</para>
    ///
    /// <para>This is <i>"never leave a stale upsell visible ... that points at a dead anchor"</i>: once no
    /// anchor line survives, the ticket is a plain check-and-base one, so no give-back is named but the
    /// check can go on taking orders. Then, anything now upsold for the check's own sake is dropped; an empty
    /// array and a null anchor are the same, and the screen treats an empty <c>GivenBack</c> as silence.</para>
    /// </summary>
    public static (IReadOnlyList<UpsellSuggestion> Upsell, UpsellAnchor? Anchor) Reconcile(
        IReadOnlyList<UpsellSuggestion> upsell,
        UpsellAnchor? anchor,
        IReadOnlyList<TicketLine> lines)
    {
        // With no anchor or no suggestions, both come back untouched, even if the ticket no longer
        // holds the anchor's lines.
        if (anchor is null || upsell.Count == 0) return (upsell, anchor);

        UpsellAnchor? reconciled = anchor;
        if (anchor.LineIds is null)
        {
            // A persisted anchor (SniffBoot) — keep a line that still answers for it by itemId alone,
            // exactly as before.
            var alive = lines.Where(l => l.ItemId == anchor.ItemId).Select(l => l.LineId).ToList();
            // With no bound set, the anchor survives only if some line still carries its item id.
            // It is then bound to exactly those lines, so later passes use the set rule.
            if (alive.Count == 0) return (Array.Empty<UpsellSuggestion>(), null);
            reconciled = anchor with { LineIds = alive };
        }
        else
        {
            var bound = anchor.LineIds.ToHashSet(StringComparer.Ordinal);
            // The anchor stays as long as any one of its bound lines is still on the ticket; a unit
            // decrement keeps the line, so it keeps the suggestions too.
            if (!lines.Any(l => bound.Contains(l.LineId))) return (Array.Empty<UpsellSuggestion>(), null);
        }

        var inTicket = lines.Select(l => l.ItemId).ToHashSet(StringComparer.Ordinal);
        var staying = upsell.Where(s => !inTicket.Contains(s.ItemId)).ToList();
        // If every suggestion is now on the ticket, the anchor is cleared as well. An empty list
        // never travels with a live anchor.
        if (staying.Count == 0) return (Array.Empty<UpsellSuggestion>(), null);

        // When nothing was filtered out, the caller gets back the very list it passed in; a new
        // list is built only when at least one suggestion was dropped.
        return ((IReadOnlyList<UpsellSuggestion>)(staying.Count == upsell.Count ? upsell : staying), reconciled);
    }

    /// <summary>
    /// The itemId of the line that a refresh revealed — its lines grew under ONE ticket. <c>null</c>
    /// unless exactly that is true: several changed lines cannot be attributed to one tap, and a
    /// shrink is never an <i>add</i>.
    /// </summary>
    public static string? JustAdded(
        IReadOnlyDictionary<string, double>? before,
        IReadOnlyList<TicketLine> after)
    {
        // With no earlier snapshot, the first refresh cannot name an add.
        if (before is null) return null;
        string? anchor = null;
        var changed = 0;
        foreach (var line in after)
        {
            if (!before.TryGetValue(line.LineId, out var qty))
            {
                anchor = line.ItemId; changed++;
            }
            else if (line.Quantity > qty + 1e-9)
            {
                anchor = line.ItemId; changed++;
            }
        }
        // Only lines in the new ticket are examined, so removed or shrunk lines never count. One
        // added line alongside a shrunk one still names the added item.
        return changed == 1 ? anchor : null;
    }

    public static IReadOnlyDictionary<string, double> Snapshot(IReadOnlyList<TicketLine> lines)
        => lines.GroupBy(l => l.LineId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Quantity, StringComparer.Ordinal);

    /// <summary>
    /// A catalog resolver over the synced menu: an id resolves to nothing (drop it — never invent an
    /// item) or to a display answer. Availability is open AND not <c>SCHEDULING.md</c> off-schedule —
    /// the same tap that would be accepted.
    /// </summary>
    public static Func<string, UpsellItem?> Catalog(TakingUi ui, long? nowMs = null)
    {
        var byId = new Dictionary<string, CdnMenuItem>(StringComparer.Ordinal);
        foreach (var category in ui.Categories)
            foreach (var item in category.Items)
                if (!string.IsNullOrEmpty(item.Id)) byId.TryAdd(item.Id, item);

        return id => byId.TryGetValue(id, out var item)
            ? new UpsellItem(item.Id, item.Name, item.Price,
                TakingLogic.IsAvailable(item) && !ui.OffSchedule(item, nowMs))
            : null;
    }

    /// <summary>
    /// The catalog item carrying <paramref name="id"/>, or <c>null</c>. Reads the till's own category
    /// list, so it resolves everything the till sells with no second lookup and no remote fetch on a tap.
    /// </summary>
    public static CdnMenuItem? Item(TakingUi ui, string id)
    {
        foreach (var category in ui.Categories)
            foreach (var item in category.Items)
                if (item.Id == id) return item;
        return null;
    }

    /// <summary>
    /// What to put in front of the one who just took the item. <paramref name="copurchase"/> may be
    /// null while it is loading or unavailable — the two map-side tiers still answer; they never
    /// wait on, or break for, a missing frequent-with tier.
    /// </summary>
    public static IReadOnlyList<UpsellSuggestion> ForAdded(
        TakingUi ui, string itemId, IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>>? copurchase,
        long? nowMs = null)
    {
        // If the anchor item is not in the menu, only the copurchase tier can answer.
        var source = Item(ui, itemId);
        return Pick(
            itemId,
            source is null ? Array.Empty<string>() : Related(source),
            source is null ? Array.Empty<string>() : CrossSell(source),
            ui.Lines.Select(l => l.ItemId).Concat(ui.SentLines.Select(l => l.ItemId)),
            copurchase,
            Catalog(ui, nowMs));
    }

    /// <summary>
    /// Parse the server's <c>copurchase</c> object: <c>{ "itemId": [ { "itemId": "…","score": 0.82 }, … ] }</c>.
    /// Tolerant by design — a missing, empty or malformed response is simply "no evidence", never a
    /// failure, and a score that is not a finite number counts as 0.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<CopurchaseEntry>> ParseCopurchase(string json)
    {
        var result = new Dictionary<string, IReadOnlyList<CopurchaseEntry>>(StringComparer.Ordinal);
        // Blank input, invalid JSON and a root that is not an object all return an empty map
        // instead of throwing.
        if (string.IsNullOrWhiteSpace(json)) return result;
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch (JsonException) { return result; }
        if (root is not JsonObject obj) return result;

        foreach (var (key, value) in obj)
        {
            if (value is not JsonArray arr) continue;
            var entries = new List<CopurchaseEntry>();
            foreach (var node in arr)
            {
                if (node is not JsonObject entry) continue;
                // An entry is skipped if its itemId is missing, is not a string, or is empty.
                if (entry["itemId"] is not JsonValue idValue || !idValue.TryGetValue<string>(out var id) || id.Length == 0)
                    continue;
                // A score that is missing, not a number, NaN or infinite becomes 0, which sorts it
                // last.
                var score = entry["score"] is JsonValue sv && sv.TryGetValue<double>(out var s) && double.IsFinite(s) ? s : 0;
                entries.Add(new CopurchaseEntry(id, score));
            }
            // A key with no usable entries is left out, so looking it up gives null, the same as a
            // key that was never sent.
            if (entries.Count > 0) result[key] = entries;
        }
        return result;
    }
}
