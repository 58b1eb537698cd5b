/*
 * Reads, checks and builds the courierLifecycle block of an order file, which tracks what happens
 * once a courier has picked up an order: the customer cannot be reached, delivery is retried, the
 * order goes back to the venue and the venue receives it. Raw JSON, either from an OrderFile's
 * unknown fields or from order JSON, is parsed into an immutable Canon snapshot. The read helpers
 * (Bound, Phase, CustodyOpen, OpenAttempt, OpenReturn) all judge that snapshot against the current
 * assignment, meaning the pair of courier sub and takenAt. Commands built by VenueCommand are
 * serialized by BuildSignal. After a write, Resolve, StillApplies and WriteRefusal/RefusalOf map
 * later snapshots or errors onto a confirmed, rejected or pending outcome.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Auth.Aws;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Support;

namespace Garvora.Orders.Courier;

/// <summary>
/// Блок courierLifecycle в файле заказа рядом с courier.sub: клиент недоступен, повтор доставки,
/// возврат в заведение и приёмка возврата. Разбор блока, проверки обязанности, сборка команд
/// и классификация отказов записи.
/// </summary>
public static partial class OwnerLifecycle
{
    /// <summary>
    /// Key of the block both in order JSON (FromJson) and in OrderFile.UnknownFields
    /// (CourierLifecycleRaw).
    /// </summary>
    public const string CanonField = "courierLifecycle";
    /// <summary>
    /// Wrapper key of the command object produced by BuildSignal; MixedKeys treats a body as a
    /// command body only when this key is present.
    /// </summary>
    public const string CmdKey = "courierLifecycleCmd";
    // поле маркера владения доставкой в файле заказа
    public const string AggregateField = "courierCustody";

    public const string Returning = "returning";
    public const string PhaseUnavailable = "unavailable"; // курьер ждёт решения диспетчера (кнопки)
    public const string PhaseReturning = "returning"; // возврат в заведение

    public const string TypeCustomerUnavailable = "customer_unavailable";
    public const string TypeRetryDelivery = "retry_delivery";
    public const string TypeReturnToVenue = "return_to_venue";
    public const string TypeReceiveReturn = "receive_return";

    /// <summary>
    /// Keys allowed next to a command in a request body; MixedKeys reports every other key.
    /// </summary>
    public static readonly IReadOnlySet<string> CommandSignalKeys
        = new HashSet<string> { CmdKey, "_cmd", "chainId" };
    public static readonly IReadOnlyList<string> CommandTypes = new[]
    {
        TypeCustomerUnavailable, TypeRetryDelivery, TypeReturnToVenue, TypeReceiveReturn,
    };
    public static readonly IReadOnlyList<string> ReturnReasons = new[]
    {
        TypeCustomerUnavailable, "refused", "courier_issue", "dispatcher", "order_cancelled", "other",
    };
    public static readonly IReadOnlyList<string> DispatcherReturnReasons = new[]
    {
        "dispatcher", TypeCustomerUnavailable, "refused", "courier_issue", "other",
    };
    public static readonly IReadOnlyList<string> ReceiveToStatuses = new[]
    {
        "awaiting_pickup", "ready",
    };
    /// <summary>Статусы активной обязанности. В отменённом заказе обязанность держится только
    /// при возврате, начатом до отмены (фаза returning): он должен доехать до приёмки.</summary>
    public static readonly IReadOnlySet<string> CustodyActive = new HashSet<string> { "delivering", "returning" };
    /// <summary>
    /// Terminal statuses; in these, custody survives only through a return that is already in the
    /// returning phase (see CustodyOpen).
    /// </summary>
    public static readonly IReadOnlySet<string> CustodyCancelled = new HashSet<string> { "cancelled", "rejected", "refunded" };

    /// <summary>
    /// Error-code prefix removed by WriteRefusal and RefusalOf, so "courier_lifecycle_return_open"
    /// becomes "return_open".
    /// </summary>
    private const string RefusalPrefix = "courier_lifecycle_";

    // --- нормализация/константы ---

    public const int NoteMax = 280;
    public const int WaitDefaultMin = 5;
    public const int WaitMinMin = 1;
    public const int WaitMaxMin = 60;

    /// <summary>
    /// Command ids of 8 to 64 letters, digits, '_' or '-'; the 36-character hyphenated UUID from
    /// NewCommandId matches.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{8,64}$")]
    private static partial Regex IdPattern();

    /// <summary>Минуты ожидания: нечисловое значение → 5; иначе усечение к нулю и clamp [1..60].</summary>
    public static int NormalizeWaitMin(JsonElement? raw)
    {
        // A string such as "10" is not a JSON number, so it falls back to 5 rather than being
        // parsed.
        if (FiniteNumber(raw) is not { } n) return WaitDefaultMin;
        // Examples: 7.9 gives 7, 0.4 gives 1, 500 gives 60.
        return TruncClamp(n, WaitMinMin, WaitMaxMin);
    }

    /// <summary>Конечное JSON-число или null.</summary>
    public static double? FiniteNumber(JsonElement? raw)
        => raw is { ValueKind: JsonValueKind.Number } v
           && v.TryGetDouble(out var n) && double.IsFinite(n) ? n : null;

    /// <summary>Усечение к нулю + clamp в [lo..hi].</summary>
    public static int TruncClamp(double v, int lo, int hi)
    {
        var t = Math.Truncate(v);
        // Clamping happens before the int cast, so values like 1e300 become hi instead of
        // overflowing; -0.5 truncates to 0 and becomes lo.
        return t < lo ? lo : t > hi ? hi : (int)t;
    }

    // --- JSON-reader'ы ---

    /// <summary>Строковое поле + trim; отсутствующее или не-строковое поле — пустая строка.</summary>
    private static string S(JsonElement o, string key)
        => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "").Trim() : "";

    /// <summary>Опциональное строковое поле; null, если отсутствует, не строка или пустое.</summary>
    private static string? Opt(JsonElement o, string key) => S(o, key) is { Length: > 0 } v ? v : null;

    // --- разбор блока ---

    private static Attempt? ParseAttempt(JsonElement a)
    {
        // Array items that are not objects or have no id are dropped by ParseAttempts through
        // OfType.
        if (a.ValueKind != JsonValueKind.Object) return null;
        var id = S(a, "id");
        // не-строковая или пустая причина → "other"
        var reason = S(a, "reason");
        if (id.Length == 0) return null;
        return new Attempt(
            Id: id,
            Reason: reason.Length == 0 ? "other" : reason,
            Note: Opt(a, "note"),
            At: S(a, "at"),
            WaitUntil: Opt(a, "waitUntil"),
            Decision: Opt(a, "decision"),
            DecisionId: Opt(a, "decisionId"));
    }

    /// <summary>
    /// Same defaulting as ParseAttempt; HolderSub and TakenAt record the assignment the return
    /// belonged to, and Resolve compares them with a command's signature.
    /// </summary>
    private static Return? ParseReturn(JsonElement r)
    {
        if (r.ValueKind != JsonValueKind.Object) return null;
        var id = S(r, "id");
        var reason = S(r, "reason");
        if (id.Length == 0) return null;
        return new Return(
            Id: id,
            Reason: reason.Length == 0 ? "other" : reason,
            Note: Opt(r, "note"),
            At: S(r, "at"),
            FromStatus: Opt(r, "fromStatus"),
            HolderSub: S(r, "holderSub"),
            HolderName: Opt(r, "holderName"),
            TakenAt: S(r, "takenAt"));
    }

    /// <summary>
    /// A missing or non-array key yields an empty list, never null, so callers can enumerate
    /// Attempts without checks.
    /// </summary>
    private static List<Attempt> ParseAttempts(JsonElement o, string key)
        => o.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(ParseAttempt).OfType<Attempt>().ToList()
            : [];

    /// <summary>
    /// Returns null only when the raw value is not a JSON object; an object with missing fields
    /// still yields a Block with empty strings and empty lists.
    /// </summary>
    public static Block? Parse(JsonElement? raw)
    {
        if (raw is not { ValueKind: JsonValueKind.Object } o) return null;
        var ph = S(o, "phase");
        // Comparison is ordinal, so any other value, "Returning" included, becomes "" (no active
        // phase).
        var phase = ph is PhaseUnavailable or PhaseReturning ? ph : "";
        var history = new List<HistoryEntry>();
        // History entries reuse ParseReturn, so an entry without a return id is skipped whole,
        // along with its receive mark and attempts.
        if (o.TryGetProperty("history", out var hv) && hv.ValueKind == JsonValueKind.Array)
            foreach (var h in hv.EnumerateArray())
                if (ParseReturn(h) is { } ret)
                    history.Add(new HistoryEntry(
                        Ret: ret,
                        ReceiveId: Opt(h, "receiveId"),
                        ReceivedAt: Opt(h, "receivedAt"),
                        Outcome: Opt(h, "outcome"),
                        Attempts: ParseAttempts(h, "attempts")));
        // A non-object "return" value gives Ret null through ParseReturn.
        var retv = o.TryGetProperty("return", out var rv) ? ParseReturn(rv) : null;
        return new Block(
            HolderSub: S(o, "holderSub"),
            TakenAt: S(o, "takenAt"),
            Phase: phase,
            Attempts: ParseAttempts(o, "attempts"),
            Ret: retv,
            History: history);
    }

    // --- DTO → модель ---

    /// <summary>Сырое courierLifecycle из неизвестных полей файла заказа.</summary>
    public static JsonElement? CourierLifecycleRaw(this OrderFile order)
        => Unknown(order.UnknownFields, CanonField);

    /// <summary>Сырое autoDispatchRetry из неизвестных полей файла заказа.</summary>
    public static JsonElement? AutoDispatchRetryRaw(this OrderFile order)
        => Unknown(order.Delivery is null ? order.UnknownFields : order.UnknownFields, "autoDispatchRetry");

    /// <summary>Строковое поле dispatch доставки: только настоящая JSON-строка, иначе null.</summary>
    public static string? DeliveryDispatch(this OrderFile order)
        => Unknown(order.Delivery?.UnknownFields, "dispatch") is { ValueKind: JsonValueKind.String } d
            ? d.GetString() : null;

    /// <summary>
    /// A JSON null is treated like an absent key, so callers never receive a Null-kind element.
    /// </summary>
    internal static JsonElement? Unknown(Dictionary<string, JsonElement>? fields, string key)
        => fields is not null && fields.TryGetValue(key, out var e)
           && e.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) ? e : null;

    /// <summary>Снимок из файла заказа: статус, курьерские поля и блок courierLifecycle.</summary>
    public static Canon CanonOf(OrderFile order) => new(
        Status: order.Status,
        CourierSub: order.Courier?.Sub,
        CourierName: order.Courier?.Name,
        TakenAt: order.Courier?.TakenAt,
        PickedUpAt: order.Courier?.PickedUpAt,
        DeliveredAt: order.Courier?.DeliveredAt,
        Block: Parse(CourierLifecycleRaw(order)));

    /// <summary>
    /// Снимок из JSON заказа: <c>status</c>, владение доставкой <c>courier.*</c> и
    /// <c>courierLifecycle</c> (голый блок).
    /// </summary>
    public static Canon FromJson(JsonElement? order)
    {
        // A non-object order gives an all-null snapshot; with no CourierSub, Bound returns null
        // and CustodyOpen is false.
        if (order is not { ValueKind: JsonValueKind.Object } o)
            return new Canon(null, null, null, null, null, null, null);
        // A courier value that is not an object is ignored, leaving every courier field null.
        var c = o.TryGetProperty("courier", out var cv) && cv.ValueKind == JsonValueKind.Object ? cv : (JsonElement?)null;
        return new Canon(
            Status: o.StringProp("status"),
            CourierSub: c?.StringProp("sub"),
            CourierName: c?.StringProp("name"),
            TakenAt: c?.StringProp("takenAt"),
            PickedUpAt: c?.StringProp("pickedUpAt"),
            DeliveredAt: c?.StringProp("deliveredAt"),
            Block: Parse(o.TryGetProperty(CanonField, out var bv) ? bv : (JsonElement?)null));
    }

    /// <summary>
    /// Non-string values (numbers, objects) read as null instead of being converted.
    /// </summary>
    internal static string? StringProp(this JsonElement x, string k)
        => x.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// null becomes "", so status checks never have to test for null.
    /// </summary>
    public static string NormStatus(string? status) => (status ?? "").Trim().ToLowerInvariant();

    // --- чтения блока ---

    private static string T(string? v) => (v ?? "").Trim();

    /// <summary>Блок, если он прибит к текущему назначению (иначе null: новое назначение
    /// отменяет карточку старого).</summary>
    public static Block? Bound(Canon c)
    {
        // Block fields are already trimmed by the parser; the snapshot's sub and takenAt are
        // trimmed here before comparison.
        if (c.Block is not { } b) return null;
        var sub = T(c.CourierSub);
        // A block written for an earlier assignment is ignored: with holderSub "c1" and takenAt
        // "T1" in the block, but courier.sub "c2" in the order, the result is null and phase reads
        // as "".
        if (sub.Length == 0 || b.HolderSub != sub || b.TakenAt != T(c.TakenAt)) return null;
        return b;
    }

    public static string Phase(Canon c) => Bound(c)?.Phase ?? "";

    /// <summary>Активна ли обязанность (курьер есть, заказ забран, не доставлен; в отменённом
    /// статусе — только в фазе возврата).</summary>
    public static bool CustodyOpen(Canon c)
    {
        // Custody needs a courier and a pickup and must not be delivered; a delivered order is
        // never in custody, whatever its status.
        if (T(c.CourierSub).Length == 0 || T(c.PickedUpAt).Length == 0 || T(c.DeliveredAt).Length > 0) return false;
        var s = NormStatus(c.Status);
        if (CustodyActive.Contains(s)) return true;
        // Example: status "cancelled", picked up, block bound with phase "returning" gives true;
        // the same order in phase "unavailable" gives false.
        return CustodyCancelled.Contains(s) && Phase(c) == PhaseReturning;
    }

    /// <summary>Открытая попытка ожидания (последняя без решения) в фазе unavailable.</summary>
    public static Attempt? OpenAttempt(Canon c)
    {
        var b = Bound(c);
        if (b is null || b.Phase != PhaseUnavailable) return null;
        // Decided attempts are skipped: with attempts [a1 decided "retry", a2 undecided] the
        // result is a2; if every attempt is decided it is null.
        return b.Attempts.LastOrDefault(a => string.IsNullOrEmpty(a.Decision));
    }

    /// <summary>
    /// Ret can still be null here if the block is in the returning phase but holds no valid return
    /// object.
    /// </summary>
    public static Return? OpenReturn(Canon c) => Bound(c) is { Phase: PhaseReturning } b ? b.Ret : null;

    // --- время ---

    /// <summary>ISO-время → миллисекунды Unix; null при пустом или невалидном значении.</summary>
    public static long? ParseMs(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // AssumeUniversal makes a timestamp without an offset read as UTC; an explicit offset is
        // kept and converted.
        return DateTimeOffset.TryParse(iso.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToUnixTimeMilliseconds() : null;
    }

    /// <summary>Наступил ли waitUntil (false при пустом/невалидном).</summary>
    public static bool Overdue(Attempt? attempt, long nowMs)
    {
        var until = ParseMs(attempt?.WaitUntil);
        // Reaching waitUntil exactly already counts as overdue.
        return until is { } u && nowMs >= u;
    }

    // --- предикаты ---

    public static bool ReturnWork(Canon c) => CustodyOpen(c) && Phase(c) == PhaseReturning;
    /// <summary>
    /// Both parts are needed: ReturnWork alone is also true for status "returning", which is not
    /// cancelled.
    /// </summary>
    public static bool CancelledWithCustody(Canon c) => CustodyCancelled.Contains(NormStatus(c.Status)) && ReturnWork(c);

    // --- маркер владения ---

    public static CustodyMarker? ParseCustody(JsonElement? raw)
    {
        if (raw is not { ValueKind: JsonValueKind.Object } o) return null;
        var state = S(o, "state");
        // Any state other than the two phases rejects the marker, so it carries no custody.
        if (state is not (PhaseUnavailable or PhaseReturning)) return null;
        return new CustodyMarker(
            State: state, HolderSub: S(o, "holderSub"), HolderName: Opt(o, "holderName"),
            PickedUpAt: S(o, "pickedUpAt"), Since: Opt(o, "since"), AttemptId: Opt(o, "attemptId"),
            WaitUntil: Opt(o, "waitUntil"), ReturnId: Opt(o, "returnId"), Reason: Opt(o, "reason"));
    }

    /// <summary>Структурная проверка маркера: state ∈ {unavailable, returning}; непустые
    /// holderSub/pickedUpAt; unavailable+attemptId+статус delivering;
    /// returning+returnId+(returning|cancelled). Отвергнутый маркер — обязанности нет.</summary>
    public static CustodyMarker? ValidCustody(string? status, JsonElement? raw)
    {
        if (ParseCustody(raw) is not { } m) return null;
        // A marker without a holder or pickup time is rejected, whatever its state.
        if (m.HolderSub.Length == 0 || m.PickedUpAt.Length == 0) return null;
        var s = NormStatus(status);
        if (m.State == PhaseUnavailable)
        {
            // An unavailable marker needs an attempt id and is valid only while the order is
            // "delivering".
            if (string.IsNullOrEmpty(m.AttemptId) || s != "delivering") return null;
            return m;
        }
        if (string.IsNullOrEmpty(m.ReturnId)) return null;
        // A returning marker needs a return id and holds only in status "returning" or a cancelled
        // status.
        if (s != PhaseReturning && !CustodyCancelled.Contains(s)) return null;
        return m;
    }

    // --- cmd-payload ---

    /// <summary>Тело команды: JsonObject с ручным порядком ключей; пустые поля не пишутся.</summary>
    public static JsonObject BuildSignal(Command cmd)
    {
        // The type is not trimmed and must match one of the four command types exactly.
        var type = cmd.Type;
        var id = cmd.Id.Trim();
        var sub = cmd.HolderSub.Trim();
        var takenAt = cmd.TakenAt.Trim();
        if (!CommandTypes.Contains(type)) throw new InvalidCommandException("courierLifecycleCmd: неизвестный тип " + type);
        // Checked after trimming, so surrounding spaces in the id are accepted but inner spaces
        // are not.
        if (!IdPattern().IsMatch(id)) throw new InvalidCommandException("courierLifecycleCmd: id не подходит под [A-Za-z0-9_-]{8,64}");
        // Without an assignment signature, Resolve and StillApplies could not tell which
        // assignment the command belongs to.
        if (sub.Length == 0 || takenAt.Length == 0) throw new InvalidCommandException("courierLifecycleCmd: нет назначения");
        var attemptId = T(cmd.AttemptId);
        var returnId = T(cmd.ReturnId);
        var reason = T(cmd.Reason);
        var noteRaw = T(cmd.Note);
        // The note is cut to the first 280 characters instead of being rejected.
        var note = noteRaw.Length > NoteMax ? noteRaw[..NoteMax] : noteRaw;
        // These two types have no meaning without the object they act on, so they are refused
        // before anything is built.
        if (type == TypeRetryDelivery && attemptId.Length == 0) throw new InvalidCommandException("retry_delivery без attemptId");
        if (type == TypeReceiveReturn && returnId.Length == 0) throw new InvalidCommandException("receive_return без returnId");

        // Object initializer order fixes key order in the serialized JSON: v, type, id, holderSub,
        // takenAt, then the type-specific fields.
        var o = new JsonObject
        {
            ["v"] = 1, ["type"] = type, ["id"] = id, ["holderSub"] = sub, ["takenAt"] = takenAt,
        };
        // Each type writes only its own optional fields; for example, a reason given to
        // retry_delivery is left out.
        switch (type)
        {
            case TypeCustomerUnavailable:
                if (reason.Length > 0) o["reason"] = reason;
                if (note.Length > 0) o["note"] = note;
                break;
            case TypeRetryDelivery:
                o["attemptId"] = attemptId;
                if (note.Length > 0) o["note"] = note;
                break;
            case TypeReturnToVenue:
                if (reason.Length > 0) o["reason"] = reason;
                if (attemptId.Length > 0) o["attemptId"] = attemptId;
                if (note.Length > 0) o["note"] = note;
                break;
            case TypeReceiveReturn:
                o["returnId"] = returnId;
                var toStatus = T(cmd.ToStatus);
                // Any other target status is dropped silently, so the key is absent rather than
                // invalid.
                if (ReceiveToStatuses.Contains(toStatus)) o["toStatus"] = toStatus;
                if (note.Length > 0) o["note"] = note;
                break;
        }
        // The command sits under courierLifecycleCmd, the same key MixedKeys looks for.
        return new JsonObject { [CmdKey] = o };
    }

    /// <summary>Ключи тела с командой, кроме сигнальных (_cmd/chainId/courierLifecycleCmd);
    /// пусто, если команды в теле нет.</summary>
    public static IReadOnlyList<string> MixedKeys(JsonObject body)
    {
        // Example: {courierLifecycleCmd, chainId, status} gives ["status"]; a body without
        // courierLifecycleCmd gives [] even if it has other keys.
        if (!body.ContainsKey(CmdKey)) return [];
        return body.Select(kv => kv.Key).Where(k => !CommandSignalKeys.Contains(k)).ToList();
    }

    /// <summary>Идентификатор команды — UUID v7 от момента nowMs (или текущего времени).</summary>
    public static string NewCommandId(long? nowMs = null)
    {
        // Passing nowMs makes the id's time part deterministic; otherwise the current UTC time is
        // used.
        var t = nowMs is { } n ? DateTimeOffset.FromUnixTimeMilliseconds(n) : DateTimeOffset.UtcNow;
        return Guid.CreateVersion7(t).ToString("D");
    }

    // --- resolve / stale ---

    private static bool SameAssignment(string? holderSub, string? takenAt, Command cmd)
        => holderSub == cmd.HolderSub.Trim() && takenAt == cmd.TakenAt.Trim();

    /// <summary>
    /// Attempts of the current block count only if the block is signed by the command's assignment;
    /// history entries are added per their own return's assignment, so an attempt archived when a
    /// return closed still confirms the command.
    /// </summary>
    private static List<Attempt> AllAttemptsOf(Block b, Command cmd)
    {
        var all = new List<Attempt>();
        if (SameAssignment(b.HolderSub, b.TakenAt, cmd)) all.AddRange(b.Attempts);
        foreach (var h in b.History)
            if (SameAssignment(h.Ret.HolderSub, h.Ret.TakenAt, cmd)) all.AddRange(h.AttemptsOrEmpty);
        return all;
    }

    /// <summary>
    /// Исход команды по снимку заказа: подтверждена, отклонена (код) или ещё ожидает.
    /// </summary>
    public static Resolution Resolve(Command cmd, Canon? canon)
    {
        // No snapshot yet means there is no evidence either way.
        if (canon is null) return new Resolution.Pending();
        var b = canon.Block;
        var id = cmd.Id.Trim();
        if (b is not null)
        {
            // Evidence per type: the attempt id itself, a "retry" decision carrying the command
            // id, the return id in the open or archived return, or the receive id in history.
            var applied = cmd.Type switch
            {
                TypeCustomerUnavailable => AllAttemptsOf(b, cmd).Any(a => a.Id == id),
                TypeRetryDelivery => AllAttemptsOf(b, cmd).Any(a => a.Decision == "retry" && a.DecisionId == id),
                TypeReturnToVenue => b.Ret is { } r && r.Id == id && SameAssignment(r.HolderSub, r.TakenAt, cmd)
                                     || b.History.Any(h => h.Ret.Id == id && SameAssignment(h.Ret.HolderSub, h.Ret.TakenAt, cmd)),
                TypeReceiveReturn => b.History.Any(h => h.ReceiveId == id && SameAssignment(h.Ret.HolderSub, h.Ret.TakenAt, cmd)),
                _ => false,
            };
            // Confirmation is checked first, so a command that was applied stays confirmed even if
            // the order was later delivered or reassigned.
            if (applied) return new Resolution.Confirmed();
        }
        var status = NormStatus(canon.Status);
        var delivered = T(canon.DeliveredAt).Length > 0 || status == "delivered";
        // возврат уже принят другой командой
        if (cmd.Type == TypeReceiveReturn && b is not null
            && b.History.Any(h => h.Ret.Id == T(cmd.ReturnId) && SameAssignment(h.Ret.HolderSub, h.Ret.TakenAt, cmd)))
            return new Resolution.Rejected("no_open_return");
        var assignmentChanged = T(canon.CourierSub) != cmd.HolderSub.Trim() || T(canon.TakenAt) != cmd.TakenAt.Trim();
        // Assignment change is checked before closure, so a delivered order under a new courier
        // reports stale_assignment.
        if (assignmentChanged) return new Resolution.Rejected("stale_assignment");
        if (delivered) return new Resolution.Rejected("order_closed");
        var bound = Bound(canon);
        var phase = bound?.Phase ?? "";
        switch (cmd.Type)
        {
            case TypeCustomerUnavailable:
            case TypeReturnToVenue:
                // Starting an attempt or a return on a cancelled order is closed; an already open
                // return blocks both types, and an open attempt blocks only a new attempt.
                if (CustodyCancelled.Contains(status)) return new Resolution.Rejected("order_closed");
                if (phase == PhaseReturning) return new Resolution.Rejected("return_open");
                if (cmd.Type == TypeCustomerUnavailable && phase == PhaseUnavailable) return new Resolution.Rejected("attempt_open");
                break;
            case TypeRetryDelivery:
            {
                // If the named attempt is not in the bound block, current is null and the decision
                // check passes, so the result stays Pending.
                var current = bound is not null ? bound.Attempts.FirstOrDefault(a => a.Id == T(cmd.AttemptId)) : null;
                var cancelled = CustodyCancelled.Contains(status);
                if (cancelled) return new Resolution.Rejected("order_closed");
                if (!string.IsNullOrEmpty(current?.Decision)) return new Resolution.Rejected("no_open_attempt");
                if (phase == PhaseReturning) return new Resolution.Rejected("no_open_attempt");
                break;
            }
            case TypeReceiveReturn:
            {
                // Only a different open return rejects; with no open return the command stays
                // Pending.
                var open = bound is { Phase: PhaseReturning } ? bound.Ret : null;
                if (open is not null && open.Id != T(cmd.ReturnId)) return new Resolution.Rejected("no_open_return");
                break;
            }
        }
        // Nothing confirms or rules out the command yet, so callers keep waiting for a newer
        // snapshot.
        return new Resolution.Pending();
    }

    /// <summary>Входящий снимок того же заказа старее текущего по ревизии.</summary>
    public static bool CanonIsOlder(OrderFile incoming, OrderFile? current)
        => current is not null
           && string.Equals(incoming.OrderId ?? "", current.OrderId ?? "", StringComparison.OrdinalIgnoreCase)
           && incoming.OrderRevision is { } a && current.OrderRevision is { } b && a < b;

    /// <summary>Более свежий из текущего и входящего снимков заказа.</summary>
    public static OrderFile NewestDetail(OrderFile? current, OrderFile incoming)
        => CanonIsOlder(incoming, current) ? current! : incoming;

    /// <summary>Код отказа записи по исключению; null — не отказ сервера (сетевой или временный
    /// сбой, повтор возможен).</summary>
    public static string? WriteRefusal(Exception e)
    {
        // Missing sign-in and an Unauthorized core error both map to "no_credentials".
        if (e is NotSignedInException) return "no_credentials";
        if (e is not GarvoraCoreException ce) return null;
        if (ce.Kind == CoreErrorKind.Unauthorized) return "no_credentials";
        // Only 4xx HTTP errors count as refusals; 408, 429, 5xx and non-HTTP failures return null,
        // meaning the write may be retried.
        if (ce.Kind != CoreErrorKind.Http
            || ce.StatusCode < 400 || ce.StatusCode > 499
            || ce.StatusCode is (int)HttpStatusCode.RequestTimeout or 429) return null;
        var code = (ce.Api?.Code ?? ce.Api?.Error ?? "").Trim();
        // A server code with the prefix wins over the status: a 409 with
        // "courier_lifecycle_return_open" gives "return_open".
        if (code.StartsWith(RefusalPrefix, StringComparison.Ordinal)) return code[RefusalPrefix.Length..];
        // Without a prefixed code, 401 and 403 give "write_forbidden" and any other 4xx gives
        // "write_rejected".
        return ce.StatusCode is (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden
            ? "write_forbidden"
            : "write_rejected";
    }

    /// <summary>Код отказа из payload-ошибки (снятие префикса courier_lifecycle_).</summary>
    public static string? RefusalOf(bool success, string? error)
    {
        // A successful write has no refusal code.
        if (success) return null;
        var e = (error ?? "").Trim();
        if (e.StartsWith(RefusalPrefix, StringComparison.Ordinal)) e = e[RefusalPrefix.Length..];
        // An error that is empty, or only the bare prefix, becomes "write_failed", so a failure
        // always carries a code.
        return e.Length > 0 ? e : "write_failed";
    }

    /// <summary>Применима ли ещё команда к текущему назначению и открытой попытке/возврату.</summary>
    public static bool StillApplies(Command cmd, Canon? canon)
    {
        // Unlike Resolve, a missing snapshot counts as not applicable.
        if (canon is null) return false;
        // Trimmed snapshot assignment must equal the command's signature, or the command belongs
        // to another assignment.
        if (T(canon.CourierSub) != cmd.HolderSub.Trim() || T(canon.TakenAt) != cmd.TakenAt.Trim()) return false;
        // Both ids come from the bound block, so they are "" when the block belongs to another
        // assignment or is in another phase.
        var attemptId = OpenAttempt(canon)?.Id ?? "";
        var retId = OpenReturn(canon)?.Id ?? "";
        // Example: return_to_venue with AttemptId "a2" applies only while "a2" is the open attempt
        // and no return is open; without an AttemptId it applies only when no attempt is open.
        return cmd.Type switch
        {
            TypeCustomerUnavailable => attemptId.Length == 0 && retId.Length == 0,
            TypeRetryDelivery => attemptId.Length > 0 && attemptId == T(cmd.AttemptId),
            TypeReturnToVenue => retId.Length == 0 && attemptId == T(cmd.AttemptId),
            TypeReceiveReturn => retId.Length > 0 && retId == T(cmd.ReturnId),
            _ => false,
        };
    }

    // --- представление для заведения ---

    /// <summary>Представление обязанности для экрана заведения.</summary>
    public static VenueView ToVenueView(Canon c, long nowMs)
    {
        // Without open custody the screen shows nothing, even if a stale block remains in the
        // order.
        if (!CustodyOpen(c)) return new VenueView(VenueMode.None);
        var sub = T(c.CourierSub);
        string? name = T(c.CourierName) is { Length: > 0 } n ? n : null;
        var takenAt = T(c.TakenAt);
        var status = NormStatus(c.Status);
        var custodyCancelled = CustodyCancelled.Contains(status);
        // An open return wins and carries its id and reason for the receive button.
        if (OpenReturn(c) is { } ret)
            return new VenueView(VenueMode.Returning, sub, name, takenAt, Cancelled: custodyCancelled, ReturnId: ret.Id, ReturnReason: ret.Reason);
        // Status "returning", or a cancelled status, without a bound open return still shows
        // Returning, but with no ReturnId.
        if (status == PhaseReturning || custodyCancelled)
            return new VenueView(VenueMode.Returning, sub, name, takenAt, Cancelled: custodyCancelled);
        // Overdue is worked out here against nowMs, so the view has to be rebuilt as time passes.
        if (OpenAttempt(c) is { } a)
            return new VenueView(VenueMode.Unavailable, sub, name, takenAt, a.WaitUntil, Overdue(a, nowMs), AttemptId: a.Id);
        // Custody is open with no attempt or return, so the courier is on the way.
        return new VenueView(VenueMode.InTransit, sub, name, takenAt);
    }

    /// <summary>
    /// Команда диспетчера заведения по снимку: подпись (holderSub, takenAt) — то назначение,
    /// на котором нажата кнопка. null, если команда к снимку неприменима.
    /// </summary>
    public static Command? VenueCommand(string type, Canon snapshot, long nowMs,
        string? reason = null, string? note = null, string? toStatus = null, string? id = null)
    {
        // The command is signed with the snapshot's assignment, so a button pressed on an old
        // snapshot resolves as stale_assignment once the assignment changes.
        var sub = T(snapshot.CourierSub);
        var takenAt = T(snapshot.TakenAt);
        if (sub.Length == 0 || takenAt.Length == 0) return null;
        // The default id comes from nowMs, so it is a valid command id under IdPattern.
        var cmdId = id ?? NewCommandId(nowMs);
        var attemptId = OpenAttempt(snapshot)?.Id;
        var retId = OpenReturn(snapshot)?.Id;
        // Only three types are built here; customer_unavailable and unknown types give null.
        return type switch
        {
            TypeRetryDelivery => attemptId is null ? null
                : new Command(type, cmdId, sub, takenAt, AttemptId: attemptId, Note: note),
            TypeReturnToVenue => retId is not null || !CustodyOpen(snapshot) ? null
                : new Command(type, cmdId, sub, takenAt, AttemptId: attemptId, Reason: reason ?? "dispatcher", Note: note),
            TypeReceiveReturn => retId is null ? null
                : new Command(type, cmdId, sub, takenAt, ReturnId: retId, Note: note, ToStatus: toStatus),
            _ => null,
        };
    }

    /// <summary>Заказы, чей маркер владения в состоянии returning (возвраты к приёмке).</summary>
    public static IReadOnlyList<OrderSummary> ReturnsToReceive(this IEnumerable<OrderSummary> orders)
        => orders.Where(o => o.Custody?.State == PhaseReturning).ToList();
}
