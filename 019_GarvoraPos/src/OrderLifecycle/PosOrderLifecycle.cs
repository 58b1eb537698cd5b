using System.Text.Json.Nodes;

namespace Garvora.Pos.OrderLifecycle;

/// <summary>
/// Pos record-and-correct lifecycle: the reopen-vs-blocked decision,
/// fast-reason normalisation, cancel-risk detail, and PATCH assembly
/// (the existing posLog is kept and extended, never replaced).
/// </summary>
public static class PosOrderLifecycle
{
    /// <summary>
    /// Statuses that count as closed and admit a reopen:
    /// <c>"paid"</c>, <c>"completed"</c>, <c>"cancelled"</c>.
    /// </summary>
    public static IReadOnlySet<string> ReopenableStatuses { get; } =
        new HashSet<string>(new[] { "paid", "completed", "cancelled" }, StringComparer.Ordinal);

    /// <summary>
    /// The cancel reason text keys, in chip order.
    /// </summary>
    public static IReadOnlyList<string> CancelReasonKeys { get; } =
    [
        "reasonCashierError",
        "reasonGuestDecline",
        "reasonDishDefect",
        "reasonLongWait",
        "reasonTestTraining"
    ];

    /// <summary>
    /// Fast-reason clamp, counted in UTF-16 units.
    /// </summary>
    public const int ReasonMax = 200;

    /// <summary>
    /// True when the normalised status is one of <see cref="ReopenableStatuses"/>.
    /// </summary>
    public static bool IsClosed(string status) =>
        ReopenableStatuses.Contains(Orders.Logic.OrderStatuses.Normalize(status ?? ""));

    /// <summary>
    /// The cancel fast-reason chips, in <see cref="CancelReasonKeys"/> order.
    /// </summary>
    public static IReadOnlyList<string> CancelReasonChips(PosLifecycleTexts t) =>
        [t.ReasonCashierError, t.ReasonGuestDecline, t.ReasonDishDefect, t.ReasonLongWait, t.ReasonTestTraining];

    /// <summary>
    /// Empty after trim ⇒ null; otherwise the trimmed text clamped to
    /// <see cref="ReasonMax"/> characters.
    /// </summary>
    public static string? NormalizeReason(string? reason)
    {
        // A null reason is handled like an empty one. Trimming comes before the length check, so a
        // whitespace-only reason also returns null.
        var t = (reason ?? string.Empty).Trim();
        if (t.Length == 0)
        {
            return null;
        }

        // The clamp counts UTF-16 units. A trimmed reason of 250 units keeps units 0 to 199, and
        // one of exactly 200 units is returned whole.
        return t.Length <= ReasonMax ? t : t.Substring(0, ReasonMax);
    }

    /// <summary>
    /// "#N · reason"; either part alone when the other is missing;
    /// null when both are missing.
    /// </summary>
    public static string? CancelRiskDetail(int? orderNumber, string? reason)
    {
        // An order number of zero or below counts as missing. For example, 42 with "Long wait"
        // gives "#42 · Long wait".
        var num = orderNumber.HasValue && orderNumber.Value > 0 ? $"#{orderNumber}" : null;
        var r = (reason ?? string.Empty).Trim();
        if (num is not null && r.Length > 0)
        {
            return num + " · " + r;
        }

        // With only one part present, that part is returned. With neither, num is null, so the
        // result is null.
        return r.Length > 0 ? r : num;
    }

    /// <summary>
    /// The active lines in source order: lines whose workflowStatus is
    /// "cancelled" or "rejected", or that have no lineId, are skipped;
    /// a NaN quantity counts as 0.
    /// </summary>
    public static IReadOnlyList<PriorLine> ActiveLines(JsonObject canon)
    {
        var rows = new List<PriorLine>();
        // When items is missing or not an array, there are no lines. Entries that are not objects
        // are skipped.
        var items = canon["items"] as JsonArray ?? new JsonArray();
        foreach (var l in items.OfType<JsonObject>())
        {
            // Str gives null for a workflowStatus that is not a string, so such a line stays
            // active.
            var ws = Str(l["workflowStatus"]);
            if (ws == "cancelled" || ws == "rejected")
            {
                continue;
            }

            var lineId = Str(l["lineId"]);
            if (lineId is null || lineId.Length == 0)
            {
                continue;
            }

            // A NaN quantity from Num is stored as 0. Infinite values pass through unchanged.
            var qty = PosPriorPayment.Num(l["quantity"]);
            rows.Add(new PriorLine(lineId, double.IsNaN(qty) ? 0 : qty));
        }

        return rows;
    }

    /// <summary>
    /// Every object in <c>posPayment.partials</c>, in source order.
    /// Empty when absent.
    /// </summary>
    public static IReadOnlyList<JsonObject> CanonPartials(JsonObject canon)
    {
        var partials = new List<JsonObject>();
        // A missing posPayment, or a partials value that is not an array, gives an empty list.
        var arr = canon["posPayment"]?["partials"] as JsonArray ?? new JsonArray();
        partials.AddRange(arr.OfType<JsonObject>());
        return partials.AsReadOnly();
    }

    /// <summary>
    /// <c>packagingFee.amountMinor</c>: 0 if NaN, infinite or ≤ 0,
    /// otherwise rounded with <c>PosPriorPayment.JsRound</c>.
    /// </summary>
    public static double PackagingMinor(JsonObject canon)
    {
        var packagingMinor = PosPriorPayment.Num(canon["packagingFee"]?["amountMinor"]);
        // A zero, negative or non-finite amount means no packaging fee.
        return double.IsNaN(packagingMinor) || double.IsInfinity(packagingMinor) || packagingMinor <= 0
            ? 0
            : PosPriorPayment.JsRound(packagingMinor);
    }

    /// <summary>
    /// The reopen decision for a canonical order document, from its
    /// posPayment, paymentStatus, partials, active lines and packaging fee.
    /// </summary>
    public static PriorPaymentDecision Decide(JsonObject canon) =>
        PosPriorPayment.Decide(
            canon["posPayment"] as JsonObject,
            Str(canon["paymentStatus"]),
            CanonPartials(canon),
            ActiveLines(canon),
            PackagingMinor(canon));

    /// <summary>Mutation identity parts (reopen payload shape).</summary>
    public sealed record Who(string Sub, string? Name);

    /// <summary>
    /// PATCH body assembly: status in_progress. For a <see cref="PriorPaymentDecision.Part"/>
    /// also the deep clones of the canonical partials followed by the decision's
    /// parts, plus one new reopen_paid entry appended to a clone of the
    /// existing posLog. Any other decision ⇒ {status:in_progress} only.
    /// </summary>
    public static JsonObject ReopenPatch(
        JsonObject canon,
        PriorPaymentDecision decision,
        Who? by,
        Who? approvedBy,
        string nowIso)
    {
        var patch = new JsonObject { ["status"] = "in_progress" };
        // Every decision other than Part returns here with status only, so no posPayment or posLog
        // is written.
        if (decision is not PriorPaymentDecision.Part part)
        {
            return patch;
        }

        // Existing partials come first, then the carried parts, each in source order. Clones are
        // needed because a JsonNode that already has a parent cannot be added to another array.
        var partials = new JsonArray();
        foreach (var p in CanonPartials(canon))
        {
            partials.Add(p.DeepClone());
        }

        foreach (var p in part.Parts)
        {
            partials.Add(p.DeepClone());
        }

        patch["posPayment"] = new JsonObject { ["partials"] = partials };

        // The patch sends the whole log. Rebuilding it from clones of every prior entry keeps the
        // history, and null entries stay null.
        var log = new JsonArray();
        var priorLog = canon["posLog"] as JsonArray ?? new JsonArray();
        foreach (var e in priorLog)
        {
            log.Add(e?.DeepClone());
        }

        var evt = new JsonObject { ["at"] = nowIso, ["source"] = "pos", ["action"] = "reopen_paid" };
        // The "by" field is written only when Sub is non-empty. A blank name is dropped in
        // WhoJson.
        if (by is not null && !string.IsNullOrEmpty(by.Sub))
        {
            evt["by"] = WhoJson(by, "sub");
        }

        evt["priorPaidMinor"] = part.PriorPaidMinor;
        if (approvedBy is not null && !string.IsNullOrEmpty(approvedBy.Sub))
        {
            evt["approvedBy"] = WhoJson(approvedBy, "sub");
        }

        log.Add(evt);
        patch["posLog"] = log;
        return patch;
    }

    /// <summary>
    /// A PIN is needed only for a Part decision when canVoid is exactly false;
    /// an unknown canVoid (null) or a Blocked/None decision needs none.
    /// </summary>
    public static bool ReopenNeedsPin(PriorPaymentDecision decision, bool? canVoid)
    {
        // None and Blocked never need a PIN. A null canVoid needs none either; only an explicit
        // false does.
        return decision is PriorPaymentDecision.Part && canVoid == false;
    }

    /// <summary>
    /// A PIN is needed only when canVoid is exactly false; an unknown
    /// canVoid (null) or true needs none.
    /// </summary>
    public static bool CancelNeedsPin(bool? canVoid) => canVoid is false;

    /// <summary>
    /// A deep clone of the create payload with status "completed" and every
    /// line marked served, locked and completed in place.
    /// </summary>
    public static JsonObject CompletedCreate(JsonObject create)
    {
        // Working on a clone leaves the caller's payload unchanged. Lines are then marked in place
        // on the clone only.
        var c = (JsonObject)create.DeepClone();
        c["status"] = "completed";
        // Items that are missing or are not objects are skipped. The status is still set to
        // completed.
        var lines = c["items"] as JsonArray ?? new JsonArray();
        foreach (var l in lines.OfType<JsonObject>())
        {
            Served(l);
        }

        return c;
    }

    /// <summary>
    /// A status-completed update that also marks each distinct line id as
    /// served, locked and completed through itemChanges.
    /// </summary>
    public static JsonObject CompletedUpdate(IEnumerable<string> lineIds, string nowIso) =>
        new JsonObject
        {
            ["status"] = "completed",
            ["itemChanges"] = new JsonArray(lineIds.Distinct(StringComparer.Ordinal)
                .Select(id => (JsonNode)Served(new JsonObject { ["lineId"] = id })).ToArray()),
            ["updatedAt"] = nowIso
        };

    /// <summary>
    /// Returns the same object it mutated, so CompletedUpdate can build and mark an itemChanges
    /// entry in one step.
    /// </summary>
    private static JsonObject Served(JsonObject line)
    {
        line["workflowStatus"] = "served";
        line["locked"] = true;
        line["completed"] = true;
        return line;
    }

    private static JsonObject WhoJson(Who w, string key)
    {
        var o = new JsonObject { [key] = w.Sub };
        // The name is trimmed before the check, so a name of only spaces is left out.
        var name = w.Name?.Trim();
        if (name is not null && name.Length > 0)
        {
            o["name"] = name;
        }

        return o;
    }

    /// <summary>
    /// Numbers, booleans, objects and arrays all give null here, so only JSON strings are read.
    /// </summary>
    private static string? Str(JsonNode? v) => v is JsonValue jv && jv.TryGetValue(out string? s) ? s : null;
}

/// <summary>One active source line and its quantity.</summary>
public sealed record PriorLine(string LineId, double Quantity);
