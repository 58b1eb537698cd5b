/*
 * Moves order lines, in whole or in part, from one order's JSON to another. PlanLineMove splits
 * the source items into moved and remaining lists. Companion lines, whose parentLineId names
 * another line in the same list, follow their parent in proportion. The resulting LineMovePlan
 * feeds SourceMoveSignal, TargetMoveSignal and MoveAllMergedFromEntry, which build the JSON for
 * each side. SourceBlock and TargetBlock report why an order cannot take part, while MovableLines,
 * StepSelection and MovedNames help pick and describe lines. The JsonObject helpers at the end
 * return values only when the JSON kind matches.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Taking;

public static class LineTransfer
{
    /// <summary>
    /// A non-empty workflowStatus decides on its own, even when completed or locked is true. Only
    /// without it do those two flags count.
    /// </summary>
    public static bool CanonLineFired(JsonObject l)
    {
        var ws = (l.Str("workflowStatus") ?? "").Trim().ToLowerInvariant();
        if (ws.Length > 0) return Fired.Contains(ws);
        return l.Bool("completed") || l.Bool("locked");
    }

    public const string RiskEventType = "line_move";

    /// <summary>
    /// A line id "L1" with op id "op7" becomes "L1~m op7" without the space, "L1~mop7". Because
    /// opId is part of the id, split parts made under different operation ids get different ids.
    /// </summary>
    public static string MovedPartLineId(string lineId, string opId) => lineId + "~m" + opId;

    public static IReadOnlyList<JsonObject> CanonItems(JsonObject canon) =>
        canon["items"] is JsonArray a ? a.OfType<JsonObject>().ToList() : Array.Empty<JsonObject>();

    /// <summary>
    /// Only keys that exist on the line are returned, so With changes nothing else. The discount
    /// object is cloned so the source line's discount is never changed.
    /// </summary>
    static Dictionary<string, JsonNode> Scaled(JsonObject l, double k)
    {
        var d = new Dictionary<string, JsonNode>();
        if (l.Num("totalPrice") is { } tp) d["totalPrice"] = JsonValue.Create(Round2(tp * k));
        if (l["lineDiscount"] is JsonObject ld && ld.Num("amount") is { } ad)
        {
            var clone = (JsonObject)ld.DeepClone();
            clone["amount"] = JsonValue.Create(Round2(ad * k));
            d["lineDiscount"] = clone;
        }
        return d;
    }

    static JsonObject With(JsonObject l, IEnumerable<KeyValuePair<string, JsonNode>> pairs)
    {
        var c = (JsonObject)l.DeepClone();
        foreach (var (k, v) in pairs) c[k] = v;
        return c;
    }

    /// <summary>
    /// Integral quantities are written as JSON integers, so 2.0 is written as 2 while 0.5 stays
    /// 0.5.
    /// </summary>
    static JsonValue QtyJson(double q) =>
        q == Math.Floor(q) && Math.Abs(q) < 1e15 ? JsonValue.Create((long)q) : JsonValue.Create(q);

    public static LineMoveResult PlanLineMove(
        IReadOnlyList<JsonObject> sourceItems, IEnumerable<MoveRef> refs, string opId, string toOrderId)
    {
        var byId = new Dictionary<string, JsonObject>();
        // When lineIds repeat, the last line wins for parent lookups.
        foreach (var l in sourceItems) if (l.Str("lineId") is { Length: > 0 } id) byId[id] = l;
        // A parent id counts only if that line exists in this list. A line whose parent is absent
        // is treated as a top-level line.
        string ParentOf(JsonObject fn)
        {
            var me = fn.Str("parentLineId");
            return me is { Length: > 0 } && byId.ContainsKey(me) ? me : "";
        }

        var req = new Dictionary<string, double>();
        var order = new List<string>();
        foreach (var r in refs)
        {
            // Refs that name companion lines are dropped, because companions move only through
            // their parent.
            if (byId.TryGetValue(r.LineId, out var parent) && ParentOf(parent).Length > 0) continue;
            if (r.LineId.Length == 0 || r.Qty <= 0) continue;
            if (!req.ContainsKey(r.LineId)) order.Add(r.LineId);
            // Repeated refs to one line add up, so two refs of 1 on the same line request 2.
            req[r.LineId] = req.GetValueOrDefault(r.LineId) + r.Qty;
        }
        if (req.Count == 0) return new LineMoveResult.Failed(LineMoveError.Empty);

        var moved = new List<JsonObject>(); var remaining = new List<JsonObject>();
        var movedLineIds = new List<string>(); var changedLineIds = new List<string>();
        var voidLineIds = new List<string>();
        var posMoves = new OrderedDictionary<string, PosMove>();
        double amount = 0;
        var found = new HashSet<string>();

        // Lines go out in source order, and any line that is not requested is carried into
        // remaining unchanged.
        foreach (var l in sourceItems)
        {
            var lid = l.Str("lineId") ?? "";
            var parentId = lid.Length > 0 ? ParentOf(l) : "";
            if (parentId.Length > 0)
            {
                var pq = byId[parentId].Num("quantity") ?? 0;
                var take = l.Num("quantity") ?? 0;
                if (!req.TryGetValue(parentId, out var want) || take <= 0) { remaining.Add(l); continue; }
                // The 1e-9 tolerance absorbs floating error, so asking for the parent's full
                // quantity moves the companion whole.
                bool whole = want >= pq - 1e-9;
                // A partial move takes a share of the companion that matches the parent's share.
                // For example, with parent quantity 4, companion quantity 2 and 1 wanted, the
                // share is Round3(2*1/4) = 0.5.
                var m = whole ? take : Math.Min(take, Round3(take * want / pq));
                if (m <= 0) { remaining.Add(l); continue; }
                var tp = l.Num("totalPrice");
                if (whole)
                {
                    moved.Add(l); movedLineIds.Add(lid);
                    posMoves[lid] = new PosMove(take, lid, toOrderId);
                    amount += tp ?? 0;
                }
                else
                {
                    // The moved companion gets a new id derived from the parent's moved part, and
                    // its parentLineId is set to that part's id so the pair stays linked on the
                    // target.
                    var newId = MovedPartLineId(parentId, opId);
                    var childNewId = CompanionLines.LineIdFor(newId);
                    moved.Add(With(l, new[] {
                        new KeyValuePair<string, JsonNode>("lineId", JsonValue.Create(childNewId)),
                        new KeyValuePair<string, JsonNode>("parentLineId", JsonValue.Create(newId)),
                        new KeyValuePair<string, JsonNode>("quantity", QtyJson(m)),
                    }.Concat(Scaled(l, m / take))));
                    // If rounding makes the share equal the companion's full quantity, nothing
                    // stays behind and the source line counts as moved.
                    if (m >= take - 1e-9) movedLineIds.Add(lid);
                    else
                    {
                        var left = Scaled(l, (take - m) / take);
                        // The remaining total is the original minus the rounded moved total, so
                        // the two parts add back exactly to the original price.
                        if (tp is { } ctp)
                            left["totalPrice"] = JsonValue.Create(Round2(ctp - Round2(ctp * (m / take))));
                        remaining.Add(With(l, new[] { new KeyValuePair<string, JsonNode>("quantity", QtyJson(Round3(take - m))) }.Concat(left)));
                        changedLineIds.Add(lid);
                    }
                    posMoves[lid] = new PosMove(m, childNewId, toOrderId);
                    amount += (tp ?? 0) / take * m;
                }
                // Fired lines are listed for voiding whether they move whole or in part.
                if (CanonLineFired(l)) voidLineIds.Add(lid);
                continue;
            }
            if (lid.Length == 0 || !req.TryGetValue(lid, out var wanted)) { remaining.Add(l); continue; }
            found.Add(lid);
            var qty = l.Num("quantity") ?? 0;
            var whole2 = wanted >= qty - 1e-9;
            // A quantity can be split only when both the line quantity and the wanted amount are
            // integers. Fractional lines such as 0.5 can move only whole, and asking for more than
            // the line holds fails the whole plan.
            if (wanted > qty + 1e-9 || (!whole2 && (!IsInt(qty) || !IsInt(wanted))))
                return new LineMoveResult.Failed(LineMoveError.Qty);
            var total = l.Num("totalPrice");
            // A zero quantity or a missing total gives a unit price of 0, which avoids dividing by
            // zero.
            var unit = qty > 0 && total is { } tv ? tv / qty : 0;
            if (whole2)
            {
                moved.Add(l); movedLineIds.Add(lid);
                posMoves[lid] = new PosMove(qty, lid, toOrderId);
                amount += total ?? 0;
            }
            else
            {
                var newId = MovedPartLineId(lid, opId);
                moved.Add(With(l, new[] {
                    new KeyValuePair<string, JsonNode>("lineId", JsonValue.Create(newId)),
                    new KeyValuePair<string, JsonNode>("quantity", QtyJson(wanted)),
                }.Concat(Scaled(l, wanted / qty))));
                // Example: quantity 3, total 10 and 1 wanted gives a moved part with id lid~m plus
                // the op id, quantity 1 and total 3.33. The remaining line has quantity 2 and
                // total Round2(10 - 3.33) = 6.67.
                var left = qty - wanted;
                var leftPatch = Scaled(l, left / qty);
                if (total is { } ctp)
                    leftPatch["totalPrice"] = JsonValue.Create(Round2(ctp - Round2(ctp * (wanted / qty))));
                remaining.Add(With(l, new[] {
                    new KeyValuePair<string, JsonNode>("quantity", QtyJson(left)),
                }.Concat(leftPatch)));
                changedLineIds.Add(lid);
                posMoves[lid] = new PosMove(wanted, newId, toOrderId);
                // The amount grows by the unrounded unit price times the quantity moved, and it is
                // rounded only once at the end.
                amount += unit * wanted;
            }
            if (CanonLineFired(l)) voidLineIds.Add(lid);
        }

        // Every requested top-level id must match a source line; otherwise the plan fails even if
        // other lines were processed.
        if (found.Count != req.Count) return new LineMoveResult.Failed(LineMoveError.NotFound);
        return new LineMoveResult.Ok(new LineMovePlan(moved, remaining, movedLineIds,
            changedLineIds, voidLineIds, posMoves, Round2(amount)));
    }

    static bool IsInt(double v) => v == Math.Floor(v);

    /// Table label: qrCodeName, else tableLabel, else qrCode; trimmed.
    public static string OrderTableLabel(JsonObject o)
    {
        var l = o.Str("qrCodeName");
        if (string.IsNullOrWhiteSpace(l)) l = o.Str("tableLabel");
        if (string.IsNullOrWhiteSpace(l)) l = o.Str("qrCode");
        return (l ?? "").Trim();
    }

    public static JsonObject? MoveAllMergedFromEntry(LineMovePlan plan, JsonObject source,
        string sourceOrderId, string mergedAt, string? bySub, string? byName,
        JsonObject? money = null)
    {
        // An entry is made only when the move empties the source: nothing remains and at least one
        // line moved.
        if (plan.Remaining.Count > 0 || plan.Moved.Count == 0) return null;
        var e = new JsonObject { ["orderId"] = sourceOrderId };
        if (source["orderNumber"] is { } on) e["orderNumber"] = on.DeepClone();
        if (source.Str("qrCode") is { Length: > 0 } qc) e["qrCode"] = qc;
        e["tableLabel"] = OrderTableLabel(source);
        // The count covers every moved line, companion copies included.
        e["itemsCount"] = plan.Moved.Count;
        e["amount"] = plan.Amount;
        e["mergedAt"] = mergedAt;
        var lm = new JsonObject();
        // This maps each source line id to its line id on the target, falling back to the source
        // id when ToLineId is empty.
        foreach (var (id, m) in plan.PosMoves) lm[id] = m.ToLineId.Length > 0 ? m.ToLineId : id;
        e["lineMap"] = lm;
        if (money != null) e["money"] = money.DeepClone();
        // The by object is added when either value is non-empty. Each field is then written
        // whenever it is not null, so one of them may be an empty string.
        if (!string.IsNullOrEmpty(bySub) || !string.IsNullOrEmpty(byName))
        {
            var by = new JsonObject();
            if (bySub != null) by["sub"] = bySub;
            if (byName != null) by["name"] = byName;
            e["by"] = by;
        }
        return e;
    }

    public static JsonObject TargetMoveSignal(LineMovePlan plan, JsonObject? absorb = null,
        JsonNode? existingMergedFrom = null, JsonObject? moneyFields = null)
    {
        var tgt = new JsonObject();
        // Money fields are copied first, so the items and id lists set below replace any keys with
        // the same names.
        if (moneyFields != null) foreach (var (k, v) in moneyFields) tgt[k] = v?.DeepClone();
        tgt["items"] = new JsonArray(plan.Moved.Select(m => m.DeepClone()).ToArray());
        tgt["removedLineIds"] = new JsonArray();
        // On the target, every moved line is reported as changed under the id it carries there.
        tgt["changedLineIds"] = new JsonArray(plan.Moved.Select(m => (JsonNode)(m.Str("lineId") ?? "")).ToArray());
        if (absorb != null)
        {
            // An earlier entry for the same source order is replaced
            // instead of accumulating duplicates.
            var want = (absorb.Str("orderId") ?? "").Trim().ToUpperInvariant();
            // Ids are matched after trimming and upper-casing. Array elements that are not objects
            // are always kept, and a missing or non-array list leaves only the absorbed entry.
            var keep = existingMergedFrom is JsonArray ea
                ? ea.Where(e => !(e is JsonObject o && o.Str("orderId")?.Trim().ToUpperInvariant() == want)) : [];
            tgt["mergedFrom"] = new JsonArray([.. keep.Select(e => e?.DeepClone()), absorb.DeepClone()]);
        }
        return tgt;
    }

    public static JsonObject SourceMoveSignal(LineMovePlan plan)
    {
        var moves = new JsonObject();
        // posMoves is keyed by source line id and tells the source where each quantity went.
        foreach (var (id, m) in plan.PosMoves) moves[id] = new JsonObject
        {
            ["qty"] = QtyJson(m.Qty),
            ["toLineId"] = m.ToLineId,
            ["toOrderId"] = m.ToOrderId,
        };
        return new JsonObject
        {
            ["items"] = new JsonArray(plan.Remaining.Select(r => r.DeepClone()).ToArray()),
            ["removedLineIds"] = new JsonArray(plan.RemovedLineIds.Select(s => (JsonNode)s).ToArray()),
            ["changedLineIds"] = new JsonArray(plan.ChangedLineIds.Select(s => (JsonNode)s).ToArray()),
            ["voidLineIds"] = new JsonArray(plan.VoidLineIds.Select(s => (JsonNode)s).ToArray()),
            ["posMoves"] = moves,
        };
    }

    /// <summary>
    /// This is true when at least one object element holds a number above 0 under the key.
    /// Non-arrays and non-numeric values count as nothing.
    /// </summary>
    static bool Positive(JsonNode? arr, string key) =>
        arr is JsonArray ja && ja.Any(e => e is JsonObject eo && (eo.Num(key) ?? 0) > 0);

    /// <summary>
    /// A null result means the order may serve as a source. Checks run in a fixed order, so only
    /// the first matching reason is reported.
    /// </summary>
    public static MergeBlock? SourceBlock(JsonObject? o)
    {
        if (o == null) return MergeBlock.NotFound;
        if (CommonBlock(o) is { } cb) return cb;
        var pp = o["posPayment"] as JsonObject;
        if (Positive(pp?["partials"], "amountMinor")) return MergeBlock.HasPartials;
        if (Positive(pp?["advances"], "amount")) return MergeBlock.HasAdvances;
        if (((o["corporate"] as JsonObject)?.Num("redeemedMinor") ?? 0) > 0) return MergeBlock.CorporateRedeem;
        // Any non-null value blocks here, including an empty object.
        if (o["loyaltyRedemption"] != null) return MergeBlock.LoyaltyRedeem;
        var ps = o.Str("paymentStatus")?.Trim().ToLowerInvariant();
        if (ps is "pending" or "paid") return MergeBlock.OnlinePayment;
        // Only an items array that is present and empty blocks; a missing items key does not.
        if (o["items"] is JsonArray items && items.Count == 0) return MergeBlock.Empty;
        return null;
    }

    /// <summary>
    /// Targets face only the shared checks, so paid, partially paid or empty orders can still
    /// receive lines.
    /// </summary>
    public static MergeBlock? TargetBlock(JsonObject? o) => o == null ? MergeBlock.NotFound : CommonBlock(o);

    static MergeBlock? CommonBlock(JsonObject o)
    {
        var status = (o.Str("status") ?? "").Trim().ToLowerInvariant();
        if (status.Length > 0 && Terminal.Contains(status)) return MergeBlock.Terminal;
        // Any non-empty string source blocks, whatever its value.
        if (!string.IsNullOrEmpty(o.Str("source"))) return MergeBlock.Aggregator;
        // groupRole is compared case-sensitively, unlike status.
        if (!string.IsNullOrEmpty(o.Str("parentOrderId")) || o.Str("groupRole") == "child")
            return MergeBlock.FamilyChild;
        return null;
    }

    /// <summary>
    /// Lines whose parentLineId names another line in the list are dropped. Orphans whose parent is
    /// missing are kept, which matches ParentOf in PlanLineMove.
    /// </summary>
    public static IReadOnlyList<JsonObject> WithoutFollowingCompanions(IReadOnlyList<JsonObject> items)
    {
        var ids = items.Select(i => i.Str("lineId")).Where(id => !string.IsNullOrEmpty(id)).ToHashSet();
        return items.Where(i =>
        {
            var parent = i.Str("parentLineId");
            return parent == null || parent.Length == 0 || !ids.Contains(parent);
        }).ToList();
    }

    /// <summary>
    /// Lines without an id or with a quantity of 0 or less are left out, and the display name falls
    /// back from itemName to name to "".
    /// </summary>
    public static IReadOnlyList<MovableLine> MovableLines(JsonObject canon) =>
        WithoutFollowingCompanions(CanonItems(canon))
            .Select(l => l.Str("lineId") is { Length: > 0 } id
                ? new MovableLine(id, l.Str("itemName") ?? l.Str("name") ?? "",
                    l.Num("quantity") ?? 0, CanonLineFired(l))
                : null)
            .OfType<MovableLine>()
            .Where(m => m.Quantity > 0)
            .ToList();

    public static string? OrderNumberOf(JsonObject canon)
    {
        if (canon["orderNumber"] is not JsonValue v) return null;
        // String values are used as they are; other values use their JSON text, so the number 42
        // gives "42".
        var raw = v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
        // Only a leading sign is allowed, so "007" becomes "7", while "12.5", " 7" and values
        // beyond the int range stay unchanged.
        var code = int.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)
            ? n.ToString(CultureInfo.InvariantCulture) : raw;
        // The text "null" is treated as no number.
        return string.IsNullOrWhiteSpace(code) || code == "null" ? null : code;
    }

    /// <summary>
    /// Example output: "2× Soup, 0.5× Wine".
    /// </summary>
    public static string MovedNames(LineMovePlan plan) => string.Join(", ", plan.Moved.Select(l =>
    {
        var q = l.Num("quantity") ?? 0;
        var qty = IsInt(q) ? ((long)q).ToString(CultureInfo.InvariantCulture)
            : q.ToString("R", CultureInfo.InvariantCulture);
        return qty + "× " + (l.Str("itemName") ?? l.Str("name") ?? "");
    }));

    /// Direct qty editor: whole counts step by delta, clamped; fractional jumps to all-or-nothing.
    public static double StepSelection(double quantity, double current, int delta)
    {
        // For example, quantity 3, current 2 and delta 5 gives 3.
        if (IsInt(quantity)) return Math.Clamp(current + delta, 0, quantity);
        // A zero delta on a fractional quantity also clears the selection.
        return delta > 0 ? quantity : 0;
    }

    /// <summary>
    /// Both sets are compared against trimmed, lower-cased text.
    /// </summary>
    static readonly HashSet<string> Terminal =
        ["completed", "paid", "closed", "delivered", "cancelled", "rejected", "canceled", "superseded"];
    static readonly HashSet<string> Fired =
        ["accepted", "preparing", "in_progress", "cooking", "ready", "served", "paid", "completed", "delivered"];

    /// <summary>
    /// Only JSON string values count, so a numeric value returns null.
    /// </summary>
    internal static string? Str(this JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    internal static double? Num(this JsonObject o, string key) => Num(o[key]);
    /// <summary>
    /// The value is parsed from its JSON text with the invariant culture, so the decimal separator
    /// never depends on the locale.
    /// </summary>
    internal static double? Num(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number &&
        double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    /// <summary>
    /// Only a JSON true counts; the string "true" is false.
    /// </summary>
    static bool Bool(this JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
    /// <summary>
    /// Halves round upward, so 0.125 becomes 0.13 and -0.125 becomes -0.12.
    /// </summary>
    internal static double Round2(double n) => Math.Floor(n * 100 + 0.5) / 100;
    internal static double Round3(double n) => Math.Floor(n * 1000 + 0.5) / 1000;
}
