using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Config;

namespace Garvora.Business.Orders;

/// How a delivery sentence ends — used verbatim on the board and in the sheet.
public static class AggregatorActions
{
    /// <summary>Default ready-in, minutes — "через 20 минут".</summary>
    public const int DefaultPrep = 20;

    /// <summary>
    /// Lower bound shared by ClampPrep and DefaultPrepOf.
    /// </summary>
    public const int MinPrep = 1;

    /// <summary>Enforced here, not trusted to the platform limit.</summary>
    public const int MaxPrep = 240;

    public const int PrepStep = 5;

    /// <summary>Upper bound for a reject reason.</summary>
    public const int MaxReason = 300;

    /// <summary>How long an <em>applied</em> verdict may mask the canonical status
    /// before the server's word takes over again.</summary>
    public const long AppliedTtlMs = 5 * 60 * 1000;

    /// <summary>
    /// Anything other than Wolt or Glovo maps to "yandexeda". This string is both the URL segment
    /// in Path and the key looked up in the `unknown` map, and ChannelOf reverses it.
    /// </summary>
    public static string Source(this AggregatorChannel c) => c switch
    {
        AggregatorChannel.Wolt => "wolt",
        AggregatorChannel.Glovo => "glovo",
        _ => "yandexeda",
    };

    /// <summary>
    /// Wolt gives "/admin/integrations/wolt/order-action".
    /// </summary>
    public static string Path(this AggregatorChannel c)
        => "/admin/integrations/" + c.Source() + "/order-action";

    public static string Title(this AggregatorChannel c) => c switch
    {
        AggregatorChannel.Wolt => "Wolt",
        AggregatorChannel.Glovo => "Glovo",
        _ => "Яндекс Еда",
    };

    /// Every channel except Yandex.
    public static bool AwsOnly(this AggregatorChannel c) => c != AggregatorChannel.YandexEda;

    /// A Yc brand never gets those buttons for such a channel. Yandex answers on both circuits.
    public static bool AvailableOn(this AggregatorChannel c, BrandCircuit circuit)
        => !c.AwsOnly() || circuit != BrandCircuit.Yc;

    /// <summary>
    /// Any action other than the four named falls through to "confirm-preorder".
    /// </summary>
    public static string Wire(this AggregatorAction a) => a switch
    {
        AggregatorAction.Accept => "accept",
        AggregatorAction.Reject => "reject",
        AggregatorAction.Ready => "ready",
        AggregatorAction.Delivered => "delivered",
        _ => "confirm-preorder",
    };

    /// <summary>
    /// Input is trimmed and lowercased, so " Wolt " matches. Null or an unknown source gives null.
    /// </summary>
    public static AggregatorChannel? ChannelOf(string? source) => source?.Trim().ToLowerInvariant() switch
    {
        "wolt" => AggregatorChannel.Wolt,
        "glovo" => AggregatorChannel.Glovo,
        "yandexeda" => AggregatorChannel.YandexEda,
        _ => null,
    };

    // ---- /me — names only ----

    public static readonly IReadOnlyList<int> PrepPresets = [10, 15, 20, 30, 45, 60];
    /// <summary>
    /// Both sets hold the same four names, but each permission check reads only its own set.
    /// </summary>
    public static readonly IReadOnlySet<string> StaffSections = new HashSet<string> { "orders", "kds", "pos", "expo" };
    public static readonly IReadOnlySet<string> ReprintSections = new HashSet<string> { "orders", "pos", "kds", "expo" };
    public static readonly IReadOnlyList<string> RejectPresetKeys = ["out-of-stock", "closing", "too-busy"];

    /// Owner always; without `sections` too; staff otherwise intersect `sections` with these.
    public static bool CanAct(bool isOwner, IEnumerable<string>? sections) =>
        isOwner || sections is null || sections.Any(s => StaffSections.Contains(s.Trim().ToLowerInvariant()));

    /// Kitchen repeat is prep, not refusal — no `dispatch` here.
    public static bool CanRepeatToKitchen(bool isOwner, IEnumerable<string>? sections) =>
        isOwner || sections is null || sections.Any(s => ReprintSections.Contains(s.Trim().ToLowerInvariant()));

    /// <summary>
    /// Compared after trimming and lowercasing. Any of these statuses removes every button in Plan.
    /// </summary>
    static readonly HashSet<string> Final = new() { "completed", "cancelled", "rejected", "paid", "closed", "delivered", "superseded" };

    /// range-checked [1…240].
    public static int ClampPrep(int minutes) => Math.Clamp(minutes, MinPrep, MaxPrep);

    /// <summary>
    /// Out-of-range values fall back to 20 instead of being clamped, so 300 gives 20 and 0 gives
    /// 20. Meta casts the number to int, which truncates: 12.7 becomes 12.
    /// </summary>
    public static int DefaultPrepOf(AggregatorMeta? meta) =>
        meta?.AcceptedPrepTimeMinutes is { } m && m is >= MinPrep and <= MaxPrep ? m : DefaultPrep;

    /// Trimmed, ≤ 300, or null.
    public static string? CleanReason(string? reason)
    {
        // Null, empty and whitespace-only reasons all end up null. A 350-character reason keeps
        // its first 300.
        var t = reason?.Trim() ?? "";
        if (t.Length > MaxReason) t = t[..MaxReason];
        return t.Length == 0 ? null : t;
    }

    // ---- meta ----

    /// What the platform sends us, unvalidated:
    /// `preOrder`, `preOrderConfirmed`, `preOrderTime`, `acceptedPrepTimeMinutes`,
    /// `rejectReason`, `type`, `consumerComment` and `isMock`.
    public static AggregatorMeta Meta(JsonNode? block) => block is not JsonObject o
        ? new AggregatorMeta(false, false, null, null, null, null, null, false)
        : new AggregatorMeta(
            Bool(o, "preOrder"),
            Bool(o, "preOrderConfirmed"),
            Str(o, "preOrderTime"),
            (int?)Number(o, "acceptedPrepTimeMinutes"),
            Str(o, "rejectReason"),
            Str(o, "type"),
            Str(o, "consumerComment"),
            Bool(o, "isMock"));

    /// The container may be a parsed node or the raw `unknown` map.
    public static AggregatorMeta Meta(IReadOnlyDictionary<string, System.Text.Json.JsonElement>? unknown,
        AggregatorChannel? channel)
        => unknown is not null && channel is { } c
           && unknown.TryGetValue(c.Source(), out var raw)
            ? Meta(JsonNode.Parse(raw.GetRawText()))
            : Meta(null);

    // ---- painting ----

    /// The applied status wins until the server moves on — within five minutes.
    public static string? EffectiveStatus(string? canon, AggregatorOrderState? st, long nowMs)
    {
        // No applied verdict yet, so the server's status stands.
        if (st?.AppliedStatus is not { Length: > 0 } applied) return canon;
        // The window is 300000 ms. A verdict applied at 1000000 stops masking at 1300001.
        if (nowMs - st.AppliedAtMs > AppliedTtlMs) return canon;
        var c = canon?.Trim().ToLowerInvariant();
        var before = st.StatusBefore?.Trim().ToLowerInvariant();
        // The server has left the status seen before the press, so its word wins. A null canonical
        // status keeps the applied one.
        if (c is not null && c != before) return canon;
        return applied;
    }

    /// A failure no longer describes the order once the server has answered in a
    /// different lifecycle entirely.
    public static AggregatorFailure? VisibleFailure(AggregatorOrderState? st, string? canonStatus)
    {
        if (st?.Failure is not { } f) return null;
        var from = st.FailedFrom?.Trim().ToLowerInvariant();
        var now = canonStatus?.Trim().ToLowerInvariant();
        // If either side is unknown, the failure stays shown. It hides only when both are known
        // and differ.
        if (from is null || now is null) return f;
        return now != from ? null : f;
    }

    // ---- planning ----

    public static AggregatorPlan Plan(string? status, AggregatorMeta meta, string? orderType,
        bool preOrderConfirmedLocally = false)
    {
        // Null or blank status is treated as "new".
        var s = status?.Trim().ToLowerInvariant() is { Length: > 0 } v ? v : "new";
        // A final status also suppresses Accept, even on an unconfirmed preorder.
        if (Final.Contains(s)) return new AggregatorPlan(false, false, false, false, false);
        // A local confirmation hides Accept before the platform meta catches up.
        var preOrderOpen = meta.PreOrder && !meta.PreOrderConfirmed && !preOrderConfirmedLocally;
        // orderType must be exactly "pickup", while meta.Type is compared ignoring case.
        var isPickup = orderType == "pickup" || string.Equals(meta.Type, "takeaway", StringComparison.OrdinalIgnoreCase);
        // Delivered and Handoff never both hold. Accept does not depend on status.
        return new AggregatorPlan(
            ConfirmPreorder: preOrderOpen,
            Decide: s == "new",
            Ready: s == "in_progress",
            Delivered: s == "awaiting_pickup" && isPickup,
            AwaitingCourier: s == "awaiting_pickup" && !isPickup);
    }

    // ---- wire mapping ----

    public static JsonObject Body(AggregatorRequest r)
    {
        var b = new JsonObject { ["locationId"] = r.LocationId, ["orderId"] = r.OrderId, ["action"] = r.Action.Wire() };
        // Prep time is sent only on accept, clamped so 500 becomes 240 and 0 becomes 1. A missing
        // value omits the field.
        if (r.Action == AggregatorAction.Accept && r.PrepTimeMinutes is { } p) b["prepTimeMinutes"] = ClampPrep(p);
        // Reason is sent only on reject, and only when non-empty after cleaning.
        if (r.Action == AggregatorAction.Reject && CleanReason(r.Reason) is { } clean) b["reason"] = clean;
        return b;
    }

    /// The canonical status the action leads to, to stamp on the backup.
    /// `reply.status` wins; else accept → in_progress, reject → cancelled,
    /// ready → awaiting_pickup, delivered → completed, confirm → null.
    public static string? StatusAfter(AggregatorAction action, string? replyStatus)
    {
        // A blank reply status falls back to the table. Confirm-preorder then yields null.
        var rs = replyStatus?.Trim();
        return rs is { Length: > 0 } ? rs : action switch
        {
            AggregatorAction.Accept => "in_progress",
            AggregatorAction.Reject => "cancelled",
            AggregatorAction.Ready => "awaiting_pickup",
            AggregatorAction.Delivered => "completed",
            _ => null,
        };
    }

    /// `{ok,error,message,details}` → `var e = json.error ?? json.code ?? \`http_${status}\``.
    public static (string code, string? message) ErrorOf(ApiResponse r)
    {
        var o = BusinessEnv.ParseObject(r.Body);
        // Message falls back to the error code. A 500 with no JSON body gives ("http_500", null).
        return (Str(o, "error") ?? Str(o, "code") ?? $"http_{r.Status}", Str(o, "message") ?? Str(o, "error"));
    }

    /// Every point of the decision table, first match wins, in order.
    public static AggregatorFailure FailureOf(ApiResponse r)
    {
        // Guarded arms must stay above the unguarded arm for the same status.
        var (code, message) = ErrorOf(r);
        return r.Status switch
        {
            0 => AggregatorFailure.Offline,
            401 => AggregatorFailure.Session,
            403 when code == "owner_only" || message == "owner_only" => AggregatorFailure.OwnerOnly,
            403 => AggregatorFailure.Forbidden,
            422 when code.Contains("не подключена", StringComparison.Ordinal) => AggregatorFailure.NotConnected,
            422 => AggregatorFailure.Platform,
            404 when code.StartsWith("http_", StringComparison.Ordinal) => AggregatorFailure.Unavailable,
            404 => AggregatorFailure.NotFound,
            405 or 501 => AggregatorFailure.Unavailable,
            502 when code.Contains("не обновлён", StringComparison.Ordinal) => AggregatorFailure.SentNotSaved,
            502 => AggregatorFailure.Server,
            _ => AggregatorFailure.Server,
        };
    }

    /// <summary>
    /// Only these kinds keep the request for RetryAsync.
    /// </summary>
    public static bool Retryable(AggregatorFailure f) =>
        f is AggregatorFailure.Session or AggregatorFailure.Offline or AggregatorFailure.Server;

    /// <summary>
    /// Non-string and blank values give null, and the result is trimmed.
    /// </summary>
    static string? Str(JsonObject? o, string k) => o?[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>().Trim() is { Length: > 0 } s ? s : null : null;
    /// <summary>
    /// Only JSON true or the string "true" in any case counts. The number 1 is false.
    /// </summary>
    static bool Bool(JsonObject o, string k) => o[k] is JsonValue v && (v.GetValueKind() == System.Text.Json.JsonValueKind.True || (v.GetValueKind() == System.Text.Json.JsonValueKind.String && string.Equals(v.GetValue<string>(), "true", StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Numeric strings are accepted. NaN and infinities give null.
    /// </summary>
    static double? Number(JsonObject o, string k) =>
        o[k] is JsonValue v && double.TryParse(v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null;
}
