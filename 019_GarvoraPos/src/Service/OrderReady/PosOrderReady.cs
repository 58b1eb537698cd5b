using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Service.OrderReady;

/// <summary>
/// Order ready: mark an order ready and call the customer. This class holds the PURE domain
/// rules — which orders a POS may call, how an order's lines roll up into the aggregate status,
/// and how "mark ready" rewrites it. It never touches the terminal, cloud, or storage, so every
/// rule is unit-testable on its own.
/// </summary>
public static partial class PosOrderReady
{
    /// <summary>Most orders returned for the call list.</summary>
    public const int Limit = 40;
    /// <summary>Longest accepted customer number.</summary>
    public const int MaxInput = 14;

    /// <summary>The venue's doneness status (KBS).</summary>
    private const string ReadyStatus = "ready";

    /// <summary>Digits/letters/dash, starting with an alphanumeric.</summary>
    [GeneratedRegex("^[0-9A-Za-z][0-9A-Za-z-]{0,11}$", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRe();

    /// <summary>
    /// Strips one leading № or # and any spaces after it, so "№ 124" and "#124" both become "124".
    /// </summary>
    [GeneratedRegex(@"^(№|#)\s*", RegexOptions.CultureInvariant)]
    private static partial Regex NumberPrefixRe();

    /// <summary>
    /// Normalises a typed order number to the venue's KBS display label ("3" or "124"). Accepts an
    /// optional №/# prefix and surrounding spaces; returns null when the input is not a valid order
    /// number (empty, too long, or holding anything besides digits, letters and a dash).
    /// </summary>
    public static string? NormalizeNumber(string? raw)
    {
        // Trimming first lets a prefix after leading spaces still match. The pattern then caps the
        // result at 12 characters, and an inner space, as in "12 3", gives null.
        string s = NumberPrefixRe().Replace((raw ?? "").Trim(), "");
        return NumberRe().IsMatch(s) ? s : null;
    }

    /// <summary>The customer number a row carries; null when it has none.</summary>
    public static string? NumberOf(Garvora.Core.Models.OrderSummary o)
        => o.OrderNumber > 0 ? NormalizeNumber(o.OrderNumber.ToString(CultureInfo.InvariantCulture)) : null;

    /// <summary>Delivery/aggregator rows can be excluded from the board.</summary>
    public static bool IsDeliveryLike(Garvora.Core.Models.OrderSummary o)
        => o.OrderType == "delivery" || !string.IsNullOrWhiteSpace(o.Source);

    /// <summary>
    /// The order's kitchen aggregate, following KDS semantics: ignore served, paid, cancelled and
    /// rejected items, then require every remaining item to be ready. "empty" when no item remains.
    /// </summary>
    public static string KitchenAggregate(IEnumerable<string> statuses)
    {
        int considered = 0, open = 0;
        foreach (string s in statuses)
        {
            // These skipped statuses are the same set as Done. Comparisons are case-sensitive, so
            // "Ready" counts as open.
            if (s is "served" or "paid" or "cancelled" or "rejected") continue;
            considered++;
            if (s != ReadyStatus) open++;
        }
        // Example: served, ready, new gives 2 considered and 1 open, so "working".
        return considered == 0 ? "empty" : open == 0 ? ReadyStatus : "working";
    }

    /// <summary>
    /// The call state from the kitchen's per-line states: ready when every active line is ready,
    /// otherwise preparing. A line without a state counts as new. Without lines the order status
    /// decides. Null when no line is active anymore (all served/paid/…).
    /// </summary>
    public static PosCallState? StateOf(Garvora.Core.Models.OrderSummary o)
    {
        // Without lines this branch never returns null, so the order stays callable by status
        // alone.
        if (o.ItemIds.Count == 0)
            return o.Status == ReadyStatus ? PosCallState.Ready : PosCallState.Preparing;
        // A line with no state counts as open, so it keeps the order preparing.
        switch (KitchenAggregate(o.ItemIds.Select(i => string.IsNullOrEmpty(i.S) ? "new" : i.S)))
        {
            // Every line is served, paid, cancelled or rejected, so Callable drops the row.
            case "empty": return null;
            case ReadyStatus: return PosCallState.Ready;
            default: return PosCallState.Preparing;
        }
    }

    /// <summary>Creation time of the row (createdAt, then sessionStart, then updatedAt).</summary>
    public static string? TimeOf(Garvora.Core.Models.OrderSummary o) => o.CreatedAt ?? o.SessionStart ?? o.UpdatedAt;

    /// <summary>
    /// The POS's call list: orders of <paramref name="locationId"/> (every venue when null) within
    /// <see cref="Window"/>, not handed over, not in a terminal status, with an understood number
    /// and a known call state. Delivery-like rows only when <paramref name="includeDelivery"/>.
    ///
    /// ORDER: ready orders before preparing ones, each group by time ascending (ordinal comparison
    /// of the ISO strings; a row without a time sorts first). At most <see cref="Limit"/> rows.
    /// </summary>
    public static IReadOnlyList<PosCallOrder> Callable(
        IEnumerable<Garvora.Core.Models.OrderSummary> orders, string? locationId, DateTimeOffset now, bool includeDelivery)
    {
        var list = new List<PosCallOrder>();
        foreach (var o in orders)
        {
            if (locationId is not null && o.LocationId != locationId) continue;
            string? number = NumberOf(o);
            if (number is null || o.HandedOver) continue;
            // A null status becomes "", which is not terminal. Casing is ignored here only.
            if (TerminalStatuses.Contains((o.Status ?? "").ToLowerInvariant())) continue;
            if (!includeDelivery && IsDeliveryLike(o)) continue;
            string? t = TimeOf(o);
            // A missing or unparseable time keeps the row. A time without an offset is read as
            // UTC. A future time gives a negative age and is kept.
            if (t is not null
             && DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
             && now - at > Window) continue;
            var st = StateOf(o);
            if (st is { } s) list.Add(new PosCallOrder(o, number, s));
        }
        // Take runs after sorting, so when more than Limit rows qualify, the latest preparing rows
        // are dropped first.
        return [.. list.OrderBy(c => c.State == PosCallState.Ready ? 0 : 1)
            .ThenBy(c => TimeOf(c.Order) ?? "", StringComparer.Ordinal).Take(Limit)];
    }

    /// <summary>
    /// Order statuses that end a domain order; an order in any of them leaves the call list.
    /// </summary>
    public static readonly IReadOnlySet<string> TerminalStatuses =
        new HashSet<string>(StringComparer.Ordinal)
        { "cancelled", "rejected", "superseded", "refunded", "delivered", "closed", "completed", "voided" };

    /// <summary>How far back "open" kitchen orders still count. Safety guard, not a venue rule.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(12);

    /// <summary>The "mark ready" patch: the order's open lines turned ready + locked + NOT completed,
    /// plus the resulting order status. Null when nothing changes. Pure — no client reload.</summary>
    public static JsonObject? ReadySignal(string? status, IReadOnlyList<Garvora.Core.Models.OrderItem> items)
    {
        var changes = new JsonArray();
        for (int i = 0; i < items.Count; i++)
        {
            string current = ItemStatus(items[i]);
            // Completed lines (served/paid/cancelled/rejected) are left alone, and a line already
            // ready needs no flip.
            if (Done(current) || current == ReadyStatus) continue;
            var c = new JsonObject();
            // Without a lineId, the index is the line's position in items, so the patch must be
            // applied to the list in that same order.
            if (!string.IsNullOrEmpty(items[i].LineId)) c["lineId"] = items[i].LineId; else c["index"] = i;
            c["workflowStatus"] = ReadyStatus;
            c["locked"] = true;
            c["completed"] = false;
            changes.Add(c);
        }
        // Order status follows KDS semantics (all-ready, cancelled/rejected excluded), not a blind
        // success patch.
        string? statusPatch = NextOrderStatus(status, KitchenAggregate(items.Select(it =>
        {
            // This projects the lines as they will be after the patch, so the aggregate can only
            // be "ready" or "empty", never "working". Example: new and served project to ready and
            // served, giving "ready", so a "new" order becomes "ready".
            string s = ItemStatus(it);
            return Done(s) ? s : ReadyStatus;
        })), changes.Count > 0);
        // With no items, the aggregate is "empty" and nothing is starting, so no patch is
        // produced.
        if (changes.Count == 0 && statusPatch is null) return null;
        var patch = new JsonObject();
        if (changes.Count > 0) patch["itemChanges"] = changes;
        if (statusPatch is not null) patch["status"] = statusPatch;
        return patch;
    }

    /// <summary>What the complete KDS aggregate means for a stored order status.</summary>
    public static string? NextOrderStatus(string? current, string aggregate, bool starting)
        => aggregate == ReadyStatus && current is null or "" or "new" or "pending" or "in_progress" or "placed" ? ReadyStatus
         : aggregate == "working" && current == ReadyStatus ? "in_progress"
         : starting && current is null or "" or "new" or "pending" or "placed" ? "in_progress" : null;

    /// <summary>
    /// An explicit WorkflowStatus wins. Otherwise Completed is checked before Locked, so a line
    /// that is both reads as served.
    /// </summary>
    private static string ItemStatus(Garvora.Core.Models.OrderItem it) => string.IsNullOrEmpty(it.WorkflowStatus)
        ? (it.Completed == true ? "served" : it.Locked == true ? "accepted" : "new")
        : it.WorkflowStatus!;
    private static bool Done(string? s) => s is "served" or "paid" or "cancelled" or "rejected";

    /// <summary>
    /// The call as one JSON frame: the order's normalised number plus the upper-cased domain the
    /// number belongs to. Null when either is missing, so nothing is sent rather than guessing.
    /// </summary>
    public static string? CallFrame(string? domain, string? number)
    {
        // Normalised again here, so raw input such as "#7" with domain "abc" sends domain "ABC"
        // and orderNumber "7".
        string? n = NormalizeNumber(number);
        string d = (domain ?? "").Trim().ToUpperInvariant();
        return n is null || d.Length == 0 ? null
            : new JsonObject { ["action"] = "queue.call", ["domain"] = d, ["orderNumber"] = n }.ToJsonString();
    }

    /// <summary>
    /// The board's config from the activated profile (<c>settings.queueDisplay</c>). Both flags
    /// off when there is no profile; null when the profile is not valid JSON.
    /// </summary>
    public static PosQueueBoard? BoardOf(string? profileJson)
    {
        // A missing profile means the board is off. Null is kept for a profile that cannot be
        // parsed.
        if (string.IsNullOrWhiteSpace(profileJson)) return new PosQueueBoard(false, false);
        JsonNode? settings;
        // A missing settings or queueDisplay node leaves settings null, so both flags read false.
        // Only JsonException is caught.
        try { settings = JsonNode.Parse(profileJson)?["settings"]?["queueDisplay"]; }
        catch (JsonException) { return null; }
        return new PosQueueBoard(
            Enabled: True(settings?["enabled"]),
            IncludeDelivery: True(settings?["includeDeliveryOrders"]));
    }

    /// <summary>
    /// Only a JSON boolean true counts; the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool True(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>
    /// The venue admin's integrations page, localised into the admin panel's own
    /// <c>/{locale}/…</c> routing ("en" when no locale is given). <c>TrimEnd</c> so a configured
    /// trailing slash cannot yield <c>//</c>.
    /// </summary>
    public static string IntegrationsUrl(string adminBase, string? locale)
        => adminBase.TrimEnd('/') + "/"
        + Uri.EscapeDataString(string.IsNullOrWhiteSpace(locale) ? "en" : locale!) + "/integrations";
}
