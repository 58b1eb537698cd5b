using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>
/// Tip recorded after payment on a *paid* POS sale.<br/>
/// Pure planner: builds the signal that appends a tip payment row to the
/// sale's POS payment, raises its totals and logs the action. The paid base
/// is deep-cloned, never mutated. A terminal block is attached only for card
/// tips that carry non-empty terminal evidence.
/// </summary>
public static class TipAfterPayment
{
    public const string ReasonAmount    = "amount";
    public const string ReasonNotPaid   = "not_paid";
    public const string ReasonRefunded  = "refunded";
    public const string ReasonOtherShift = "other_shift";
    public const string ReasonDuplicate = "duplicate";

    public const string CheckId = "tip_check";

    /// <summary>A POS sale paid at the counter: a positive POS payment total and a paid or completed status.</summary>
    public static bool PaidByPos(JsonObject canon)
    {
        // Returns false for a null sale as well as for a missing or non-object posPayment, so
        // callers need no separate null check.
        JsonObject? pp = canon?["posPayment"] as JsonObject;
        if (pp is null) return false;
        // The negated comparison also rejects NaN; Num already turns non-finite or unparseable
        // totals into 0.
        if (!(Num(pp["total"]) > 0)) return false;
        string ps = Str(canon!["paymentStatus"]).ToLowerInvariant();
        string status = Str(canon["status"]).ToLowerInvariant();
        // Either field can mark the sale as paid; a paid paymentStatus wins even when status says
        // something else.
        return ps == "paid" || status == "paid" || status == "completed";
    }

    /// <summary>Tip money from a percent: round2(subtotal × pct/100); <c>0</c> when either is non-positive.</summary>
    public static double TipFromPercent(double subtotal, double percent)
    {
        // Written as !(x > 0) so NaN inputs give 0 instead of a NaN tip.
        if (!(subtotal > 0) || !(percent > 0)) return 0;
        return Round2(subtotal * percent / 100.0);
    }

    /// <summary>
    /// Returns the new signal (a fresh object, the paid base deep-cloned and
    /// extended, never mutated) or <see cref="TipAfterPlan.Rejected"/>. Rejects a
    /// non-positive amount, an unpaid, refunded or cancelled sale, a sale from
    /// another shift, and a tip whose id is already recorded. Caller-supplied
    /// <paramref name="tipAfterId"/> makes retries idempotent;
    /// <paramref name="shiftId"/> must match the sale's shift.
    /// </summary>
    public static TipAfterPlan Plan(
        JsonObject? canon, double amount, string method, string shiftId,
        string tipAfterId, string at, string? bySub = null, string? byName = null,
        JsonObject? terminal = null)
    {
        // Rounding comes before the positivity test, so 0.004 rounds to 0 and is rejected while
        // 0.005 becomes 0.01.
        double tip = Round2(double.IsFinite(amount) ? amount : 0);
        if (!(tip > 0)) return new TipAfterPlan.Rejected(ReasonAmount);
        if (canon is null || !PaidByPos(canon)) return new TipAfterPlan.Rejected(ReasonNotPaid);
        string ps = Str(canon["paymentStatus"]).ToLowerInvariant();
        // ReasonRefunded doubles as the literal "refunded" status; a partial refund or a cancelled
        // status also blocks tipping.
        if (ps == ReasonRefunded || ps == "partially_refunded" || Str(canon["status"]).ToLowerInvariant() == "cancelled")
            return new TipAfterPlan.Rejected(ReasonRefunded);
        JsonObject base_ = (JsonObject)canon["posPayment"]!;
        string orderShift = base_["shiftId"] is JsonValue sv && sv.GetValueKind() == System.Text.Json.JsonValueKind.String ? sv.GetValue<string>() : "";
        // An empty caller shift never matches, even when the sale has no shiftId and orderShift is
        // also empty.
        if (shiftId.Length == 0 || orderShift != shiftId) return new TipAfterPlan.Rejected(ReasonOtherShift);
        JsonArray rawPayments = base_["payments"] as JsonArray ?? new JsonArray();
        List<JsonObject> payments = rawPayments.OfType<JsonObject>().ToList();
        // A row whose tipAfterId is JSON null reads as an empty id, so it only counts as a
        // duplicate when tipAfterId is "".
        if (payments.Any(r => r.TryGetPropertyValue("tipAfterId", out JsonNode? tid) && tid is null or JsonValue && Str(tid) == tipAfterId))
            return new TipAfterPlan.Rejected(ReasonDuplicate);
        double pBase = Num(base_["total"]);
        // With no existing rows, the prior payment is kept as one synthetic row so the rows still
        // add up to the new total.
        List<JsonNode?> merged = payments.Count > 0
            ? payments.Select(r => (JsonNode?)r.DeepClone()).ToList()
            : [BaseRow(base_, pBase, orderShift)];
        // The tip row's amount and tip are equal, because the whole row is tip money.
        JsonObject pay = new() { ["mode"] = method, [ReasonAmount] = tip, ["tip"] = tip, ["shiftId"] = shiftId, ["tipAfterId"] = tipAfterId, ["at"] = at };
        if (method == "card" && terminal is not null && terminal.Any(kv => Truthy(kv.Value))) pay["terminal"] = terminal.DeepClone();
        JsonObject basePp = new();
        // Copies every field of the base before the three overrides below, so unknown keys survive
        // and the source is left untouched.
        foreach (var kv in base_) basePp[kv.Key] = kv.Value?.DeepClone();
        basePp["payments"] = new JsonArray([.. merged, pay]);
        // Example: total 42.50 plus tip 3.25 gives 45.75; tip goes from 0 to 3.25.
        basePp["total"] = Round2(pBase + tip);
        basePp["tip"] = Round2(Num(base_["tip"]) + tip);
        JsonObject signal = new()
        {
            ["posPayment"] = basePp,
            ["tipAmount"] = Round2(Num(canon["tipAmount"]) + tip),
        };
        // totalAmount is only written when the sale already holds a finite number; a string or
        // missing value is not created here.
        if (canon["totalAmount"] is JsonValue tav && tav.GetValueKind() == System.Text.Json.JsonValueKind.Number)
        {
            double cur = Num(tav);
            if (double.IsFinite(cur)) signal["totalAmount"] = Round2(cur + tip);
        }
        JsonArray log = new();
        // The existing log is cloned entry by entry and the new entry is appended, so the signal
        // carries the full log.
        if (canon["posLog"] is JsonArray srcLog) foreach (JsonNode? e in srcLog) log.Add(e?.DeepClone());
        JsonObject logEntry = new() { ["at"] = at, ["source"] = "pos", ["action"] = "tip_after_pay", [ReasonAmount] = tip, ["method"] = method, ["tipAfterId"] = tipAfterId };
        // The actor's name is only recorded when a sub is present.
        if (!string.IsNullOrEmpty(bySub))
        {
            JsonObject by = new() { ["sub"] = bySub };
            if (!string.IsNullOrEmpty(byName)) by["name"] = byName;
            logEntry["by"] = by;
        }
        log.Add(logEntry);
        signal["posLog"] = log;
        return new TipAfterPlan.Ok(signal, tip);
    }

    /// <summary>
    /// The write-step wrapper: a duplicate rejection becomes an Ok with an empty
    /// signal so the caller never enqueues a spurious sync op.
    /// </summary>
    public static TipAfterPlan ForWrite(TipAfterPlan plan, double amount) =>
        plan is TipAfterPlan.Rejected rej && rej.Reason == ReasonDuplicate
            ? new TipAfterPlan.Ok(new JsonObject(), amount)
            : plan;

    /// <summary>ADD op carries a signal; the duplicate no-op is an empty object.</summary>
    public static bool NeedsWrite(TipAfterPlan plan) => plan is TipAfterPlan.Ok { Signal.Count: > 0 };

    /// <summary>
    /// A fresh client tip-after id (<c>tip_&lt;ms36&gt;&lt;rand4&gt;</c>); retries should
    /// reuse it so the same tip is never applied twice.
    /// </summary>
    public static string NewId(TimeProvider? time = null, Random? random = null)
    {
        Random rnd = random ?? Random.Shared;
        long ms = (time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();
        const string AlphaNum = "0123456789abcdefghijklmnopqrstuvwxyz";
        // Four base-36 characters give 36^4 = 1,679,616 suffixes per millisecond.
        string rand = new string(Enumerable.Range(0, 4)
            .Select(_ => AlphaNum[rnd.Next(AlphaNum.Length)]).ToArray());
        return "tip_" + SaleOperationKey.ToBase36(ms) + rand;
    }

    /// <summary>The card tip op id: <c>tip_&lt;opId&gt;</c>.</summary>
    public static string CardId(string opId) => "tip_" + opId;

    /// <summary>Card tip money: the amount plus the reader tip (minor units), rounded to cents.</summary>
    public static double CardAmount(double amount, long readerTipMinor) =>
        Math.Floor((amount + readerTipMinor / 100.0) * 100 + 0.5) / 100.0;

    /// <summary>The added tip total advanced by a paid tip: round2(added + amount).</summary>
    public static double AddedAfter(double added, double amount) => Math.Floor((added + amount) * 100 + 0.5) / 100.0;

    /// <summary>Applied target — adds the tip to that target's <c>Added</c> when it's the paid one, else unchanged.</summary>
    public static TipAfterTarget Applied(TipAfterTarget current, TipAfterTarget paid, double amount) =>
        current is not null && current.OrderId == paid.OrderId
            ? current with { Added = AddedAfter(current.Added, amount) }
            : current!;

    private static JsonObject BaseRow(JsonObject pp, double total, string orderShift)
    {
        string method = Str(pp["method"]);
        // A missing or empty method is recorded as mode "other".
        JsonObject row = new() { ["mode"] = method.Length == 0 ? "other" : method, [ReasonAmount] = Round2(total) };
        if (orderShift.Length > 0) row["shiftId"] = orderShift;
        return row;
    }

    /// <summary>
    /// Rounds half up toward +∞: 2.345 → 2.35 and −2.345 → −2.34, subject to binary double error.
    /// </summary>
    private static double Round2(double n) => Math.Floor(n * 100 + 0.5) / 100.0;

    private static double Num(JsonNode? v)
    {
        if (v is not JsonValue jv) return 0;
        double? parsed = jv.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => ParseOrNull(jv.GetValue<string>().Trim() is { Length: > 0 } s ? s : "0"),
            System.Text.Json.JsonValueKind.Number => MoneyApi.Num(jv),
            _                                     => null,
        };
        return parsed is { } d && double.IsFinite(d) ? d : 0;
    }

    private static double? ParseOrNull(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;

    private static string Str(JsonNode? v) => MoneyApi.Content(v) ?? "";

    /// <summary>
    /// Any non-empty object or array counts as evidence, as does true or a non-zero number.
    /// </summary>
    private static bool Truthy(JsonNode? v) => v switch
    {
        null                     => false,
        JsonValue jv => jv.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String  => jv.GetValue<string>().Length > 0,
            System.Text.Json.JsonValueKind.Number  => MoneyApi.Num(jv) is not 0d,
            System.Text.Json.JsonValueKind.False   => false,
            System.Text.Json.JsonValueKind.Null    => false,
            _                                      => true,
        },
        _                        => true,
    };
}
