/*
 * Models a courier's custody of an order after pickup as a lifecycle block stored on the order
 * JSON. The states are customer unavailable, retry, return to the venue and receipt of that
 * return. Parse and FromJson turn order JSON into a Canon snapshot. Bound ties the block to the
 * current courier assignment, so the derived queries (phase, open attempt, open return, custody,
 * guest phase, expected runtime marker) ignore records left by an earlier assignment. BuildSignal
 * validates and normalizes a client command; Resolve checks it against a later canon to call it
 * confirmed, rejected or still pending. The holder-view helpers pick the courier's screen mode,
 * and the last helpers map failed storage writes to short refusal codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Auth.Aws;
using Garvora.Auth.Storage;
using Garvora.Core.Storage;

namespace Garvora.Delivery.Lifecycle
{
    /// <summary>Машина станів кур'єра: клієнт недоступний, повторна доставка, повернення до закладу, прийом повернення.</summary>
    public static class CourierLifecycle
    {
        // MARK: контракт — лише константи, погоджені з назвами каналів і полів сервера
        public const string CanonField = "courierLifecycle";
        /// <summary>
        /// CmdKey is both the single top-level key of the object BuildSignal returns and the key
        /// whose presence makes MixedKeys treat a request body as a command.
        /// </summary>
        public const string CmdKey = "courierLifecycleCmd";
        public const string AggregateField = "courierCustody";
        /// <summary>
        /// Returning and PhaseReturning hold the same string, so the code compares both phases and
        /// order statuses against either one.
        /// </summary>
        public const string Returning = "returning";
        public const string PhaseUnavailable = "unavailable";
        public const string PhaseReturning = "returning";
        public const string JournalType = "courier.lifecycle";
        public const string TypeCustomerUnavailable = "customer_unavailable";
        public const string TypeRetryDelivery = "retry_delivery";
        public const string TypeReturnToVenue = "return_to_venue";
        public const string TypeReceiveReturn = "receive_return";
        /// <summary>
        /// BuildSignal trims a note and then cuts it to this many UTF-16 characters.
        /// </summary>
        public const int NoteMax = 280;
        /// <summary>
        /// NormalizeWaitMin returns WaitDefaultMin when the raw value is not a finite number.
        /// Otherwise it truncates the value and clamps it into WaitMinMin..WaitMaxMin.
        /// </summary>
        public const int WaitDefaultMin = 5;
        public const int WaitMinMin = 1;
        public const int WaitMaxMin = 60;

        /// <summary>
        /// A command body may carry only these keys. MixedKeys reports any other key once the
        /// command key is present.
        /// </summary>
        public static readonly IReadOnlySet<string> CommandSignalKeys = new HashSet<string> { CmdKey, "_cmd", "chainId" };
        /// <summary>
        /// BuildSignal rejects any type outside this list, compared exactly with no trimming or
        /// case folding.
        /// </summary>
        public static readonly IReadOnlyList<string> CommandTypes = new[]
        {
            TypeCustomerUnavailable, TypeRetryDelivery, TypeReturnToVenue, TypeReceiveReturn,
        };
        public static readonly IReadOnlyList<string> AttemptReasons = new[] { "no_answer", "wrong_address", "refused", "access_denied", "other" };
        public static readonly IReadOnlyList<string> ReturnReasons = new[] { "customer_unavailable", "refused", "courier_issue", "dispatcher", "order_cancelled", "other" };
        /// <summary>
        /// receive_return carries toStatus only when it is one of these values. Any other value is
        /// dropped without an error.
        /// </summary>
        public static readonly IReadOnlyList<string> ReceiveToStatuses = new[] { "awaiting_pickup", "ready" };
        public static readonly IReadOnlyList<string> RejectCodes = new[]
        {
            "invalid_command", "mixed_payload", "unauthorized", "self_receive", "stale_assignment",
            "not_picked_up", "order_closed", "attempt_open", "no_open_attempt", "return_open", "no_open_return",
        };
        /// <summary>
        /// In these statuses an order that is assigned, picked up and not delivered counts as in
        /// custody on its own.
        /// </summary>
        public static readonly IReadOnlySet<string> CustodyActive = new HashSet<string> { "delivering", Returning };
        /// <summary>
        /// A cancelled status keeps custody open only while the bound block is in the returning
        /// phase.
        /// </summary>
        public static readonly IReadOnlySet<string> CustodyCancelled = new HashSet<string> { "cancelled", "rejected", "refunded" };
        /// <summary>
        /// Claimable accepts only these normalized statuses.
        /// </summary>
        private static readonly HashSet<string> Ready = new() { "ready", "awaiting_pickup" };

        /// <summary>
        /// A command id must be 8 to 64 ASCII letters, digits, underscores or hyphens. The pattern
        /// is anchored, so a longer or partly matching id fails.
        /// </summary>
        private static readonly Regex IdPattern = new("^[A-Za-z0-9_-]{8,64}$", RegexOptions.Compiled);
        /// <summary>
        /// Server error codes with this prefix carry a lifecycle reject code. ErrorRefusal and
        /// RefusalOf strip the prefix.
        /// </summary>
        private const string RefusalPrefix = "courier_lifecycle_";

        // ============================ Моделі ============================

        public sealed record Attempt(
            string Id, string Reason, string? Note = null, string At = "",
            string? By = null, string? BySub = null, double? WaitMin = null, string? WaitUntil = null,
            string? Decision = null, string? DecisionId = null, string? DecidedAt = null,
            string? DecidedBy = null, string? DecidedBySub = null);

        /// <summary>
        /// HolderSub and TakenAt record the assignment the return belongs to; Resolve matches them
        /// against the command's assignment. AttemptId links the return to the unavailable attempt
        /// it followed, when there was one.
        /// </summary>
        public sealed record Return(
            string Id, string Reason, string? Note = null, string At = "",
            string? By = null, string? BySub = null, string? FromStatus = null,
            string? AttemptId = null, string HolderSub = "", string? HolderName = null,
            string TakenAt = "", string? PickedUpAt = null);

        /// <summary>
        /// An archived return together with its receipt fields and the attempts made under that
        /// assignment. Resolve confirms receive_return by finding the command id in ReceiveId.
        /// </summary>
        public sealed record HistoryEntry(
            Return Ret, string? ReceivedAt = null, string? ReceiveId = null,
            string? ReceivedBy = null, string? ReceivedBySub = null, string? Outcome = null,
            IReadOnlyList<Attempt>? Attempts = null)
        {
            /// <summary>
            /// A null Attempts reads as empty, so callers need no null check.
            /// </summary>
            public IReadOnlyList<Attempt> AttemptList => Attempts ?? Array.Empty<Attempt>();
        }

        /// <summary>
        /// Block for one assignment (HolderSub, TakenAt). After Parse, Phase is "", unavailable or
        /// returning.
        /// </summary>
        public sealed record Block(
            int V = 1, string HolderSub = "", string TakenAt = "", string Phase = "",
            IReadOnlyList<Attempt>? Attempts = null, Return? Ret = null, IReadOnlyList<HistoryEntry>? History = null)
        {
            public IReadOnlyList<Attempt> AttemptList => Attempts ?? Array.Empty<Attempt>();
            public IReadOnlyList<HistoryEntry> HistoryList => History ?? Array.Empty<HistoryEntry>();

            /// <summary>
            /// Default record equality would compare list references. Here lists are compared by
            /// content instead. History entries are compared with Attempts set to null, and then
            /// their attempt lists are compared element by element, so two parses of the same JSON
            /// are equal.
            /// </summary>
            public bool Equals(Block? other)
                => other is not null && V == other.V && HolderSub == other.HolderSub && TakenAt == other.TakenAt
                    && Phase == other.Phase && object.Equals(Ret, other.Ret)
                    && AttemptList.SequenceEqual(other.AttemptList) && HistoryList.Count == other.HistoryList.Count
                    && HistoryList.Zip(other.HistoryList).All(p => p.First with { Attempts = null } == p.Second with { Attempts = null }
                        && p.First.AttemptList.SequenceEqual(p.Second.AttemptList));

            /// <summary>
            /// The hash uses only list counts. It stays consistent with Equals because equal blocks
            /// always have equal counts.
            /// </summary>
            public override int GetHashCode()
                => HashCode.Combine(V, HolderSub, TakenAt, Phase, Ret, AttemptList.Count, HistoryList.Count);
        }

        /// <summary>
        /// Holds values as read from the order JSON. Callers trim or normalize them through T and
        /// NormStatus before comparing.
        /// </summary>
        public sealed record Canon(
            string? Status, string? CourierSub, string? CourierName, string? TakenAt,
            string? PickedUpAt, string? DeliveredAt, Block? Block);

        /// <summary>
        /// Runtime form of custody: State is unavailable or returning, and Since is the attempt or
        /// return time when one is known.
        /// </summary>
        public sealed record CustodyMarker(
            string State, string HolderSub, string? HolderName, string PickedUpAt,
            string? Since = null, string? AttemptId = null, string? WaitUntil = null,
            string? ReturnId = null, string? Reason = null);

        /// <summary>
        /// Pending means the canon shows neither the command's effect nor a reason to refuse it.
        /// Confirmed means the effect is visible. Rejected carries a reject code.
        /// </summary>
        public abstract record Resolution
        {
            /// <summary>
            /// The private constructor restricts the hierarchy to the three nested records.
            /// </summary>
            private Resolution() { }

            public sealed record Pending : Resolution
            {
                /// <summary>
                /// Shared instance. Records without members compare equal anyway, so callers may
                /// test either by type or by equality.
                /// </summary>
                public static readonly Pending Instance = new();
            }

            public sealed record Confirmed : Resolution
            {
                public static readonly Confirmed Instance = new();
            }

            public sealed record Rejected(string Code) : Resolution;
        }

        // ============================ Канон (сервер) ============================

        public static int NormalizeWaitMin(JsonNode? raw)
        {
            var n = FiniteNumber(raw);
            // Examples: 7.9 gives 7, 0.5 gives 1 after clamping, 90 gives 60, and a string "10" or
            // a missing value gives 5.
            return n is { } v ? TruncClamp(v, WaitMinMin, WaitMaxMin) : WaitDefaultMin;
        }

        /// Скінченне JSON-число або null.
        public static double? FiniteNumber(JsonNode? raw)
        {
            // Only JSON number tokens pass. Numeric strings, booleans and null give null.
            if (raw is not JsonValue value || value.GetValueKind() != System.Text.Json.JsonValueKind.Number) return null;
            // If reading the value as a double fails, the raw JSON text is parsed with the
            // invariant culture instead.
            if (!value.TryGetValue<double>(out var result)
                && !double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return null;
            // Non-finite results become null, so callers only ever receive finite doubles.
            return double.IsFinite(result) ? result : null;
        }

        public static int TruncClamp(double v, int lo, int hi)
        {
            // Truncates toward zero: 2.7 becomes 2 and -2.7 becomes -2.
            var t = v >= 0 ? Math.Floor(v) : Math.Ceiling(v); // до нуля — як JS Math.trunc
            // The clamp runs before the int cast, so a very large finite value cannot overflow
            // int.
            return t < lo ? lo : (t > hi ? hi : (int)t);
        }

        /// <summary>
        /// Reads only JSON strings and trims them. A missing key, a JSON null or a non-string value
        /// gives "".
        /// </summary>
        internal static string S(JsonObject o, string key) =>
            o[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? (v.GetValue<string>()).Trim() : "";

        /// <summary>
        /// Turns a blank string into null, so optional fields stay absent instead of empty.
        /// </summary>
        internal static string? Opt(JsonObject o, string key)
            => S(o, key) is { Length: > 0 } s ? s : null;

        /// <summary>
        /// An attempt without an id is dropped. A blank reason becomes "other".
        /// </summary>
        private static Attempt? ParseAttempt(JsonNode? raw)
        {
            if (raw is not JsonObject o) return null;
            var id = S(o, "id");
            if (id.Length == 0) return null;
            var reason = S(o, "reason");
            return new Attempt(
                Id: id, Reason: reason.Length == 0 ? "other" : reason, Note: Opt(o, "note"), At: S(o, "at"),
                By: Opt(o, "by"), BySub: Opt(o, "bySub"), WaitMin: FiniteNumber(o["waitMin"]), WaitUntil: Opt(o, "waitUntil"),
                Decision: Opt(o, "decision"), DecisionId: Opt(o, "decisionId"), DecidedAt: Opt(o, "decidedAt"),
                DecidedBy: Opt(o, "decidedBy"), DecidedBySub: Opt(o, "decidedBySub"));
        }

        /// <summary>
        /// Follows the same rules as ParseAttempt. A missing holderSub or takenAt becomes "", which
        /// then matches no real assignment.
        /// </summary>
        private static Return? ParseReturn(JsonNode? raw)
        {
            if (raw is not JsonObject o) return null;
            var id = S(o, "id");
            if (id.Length == 0) return null;
            var reason = S(o, "reason");
            return new Return(
                Id: id, Reason: reason.Length == 0 ? "other" : reason, Note: Opt(o, "note"), At: S(o, "at"),
                By: Opt(o, "by"), BySub: Opt(o, "bySub"), FromStatus: Opt(o, "fromStatus"),
                AttemptId: Opt(o, "attemptId"), HolderSub: S(o, "holderSub"), HolderName: Opt(o, "holderName"),
                TakenAt: S(o, "takenAt"), PickedUpAt: Opt(o, "pickedUpAt"));
        }

        /// <summary>
        /// A non-array gives an empty list and invalid entries are skipped, so the result is never
        /// null.
        /// </summary>
        private static List<Attempt> ParseAttempts(JsonNode? raw)
        {
            var result = new List<Attempt>();
            if (raw is not JsonArray array) return result;
            foreach (var item in array)
            {
                var attempt = ParseAttempt(item);
                if (attempt is not null) result.Add(attempt);
            }
            return result;
        }

        /// <summary>
        /// Returns null only when the raw value is not an object. A present but empty object still
        /// yields a Block with default values.
        /// </summary>
        public static Block? Parse(JsonNode? raw)
        {
            if (raw is not JsonObject o) return null;
            var phase = S(o, "phase");
            // Any phase other than the two known values becomes "", which every query treats as no
            // phase.
            var normalizedPhase = phase == PhaseUnavailable || phase == PhaseReturning ? S(o, "phase") : "";

            var history = new List<HistoryEntry>();
            // Each history element is read twice: once as a Return for its core fields, and once
            // as an object for the receipt fields and its attempts.
            if (o["history"] is JsonArray array)
            {
                foreach (var node in array)
                {
                    var ret = ParseReturn(node);
                    if (ret is null) continue;
                    // The cast holds because ParseReturn returns non-null only for a JsonObject.
                    var entryObject = (JsonObject)node!;
                    history.Add(new HistoryEntry(
                        Ret: ret,
                        ReceivedAt: Opt(entryObject, "receivedAt"), ReceiveId: Opt(entryObject, "receiveId"),
                        ReceivedBy: Opt(entryObject, "receivedBy"), ReceivedBySub: Opt(entryObject, "receivedBySub"),
                        Outcome: Opt(entryObject, "outcome"), Attempts: ParseAttempts(entryObject["attempts"])));
                }
            }
            // v is truncated by the int cast, so 2.9 becomes 2. A missing or non-number v gives 1.
            return new Block(
                V: FiniteNumber(o["v"]) is { } version ? (int)version : 1,
                HolderSub: S(o, "holderSub"), TakenAt: S(o, "takenAt"), Phase: normalizedPhase,
                Attempts: ParseAttempts(o["attempts"]), Ret: ParseReturn(o["return"]), History: history);
        }

        /// Знімок замовлення з JSON для правил кур'єра.
        public static Canon FromJson(JsonObject? order)
        {
            // A missing or non-object courier leaves every courier field null.
            JsonObject? courier = order?["courier"] is JsonObject value ? value as JsonObject : null;
            // Courier strings are returned untrimmed. Non-string values give null.
            string? Sub(string key) => courier?[key] is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? jv.GetValue<string>() : null;
            // Status counts only when it is a JSON string. Otherwise it is null, which NormStatus
            // turns into "".
            var statusNode = order?["status"] as JsonValue;
            var status = statusNode is not null && statusNode.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? statusNode.GetValue<string>() : null;
            // The block is parsed whatever its assignment; Bound decides later whether it applies.
            return new Canon(status, Sub("sub"), Sub("name"), Sub("takenAt"), Sub("pickedUpAt"),
                Sub("deliveredAt"), Parse(order?[CanonField]));
        }

        /// <summary>
        /// Example: " Delivering " gives "delivering", and null gives "".
        /// </summary>
        public static string NormStatus(string? status) => status?.Trim().ToLowerInvariant() ?? "";

        private static string T(string? value) => value?.Trim() ?? "";

        /// Блок дійсний лише за збігом призначення; інакше це записи колишнього призначення.
        public static Block? Bound(Canon c)
        {
            var block = c.Block;
            if (block is null) return null;
            var sub = T(c.CourierSub);
            // Example: the block was written for holder "c1" with takenAt "t1", but the order now
            // shows "c1" with takenAt "t2" after reassignment. The result is null, so the old
            // attempts stop counting. A blank courier also gives null.
            if (sub.Length == 0 || block.HolderSub != sub || block.TakenAt != T(c.TakenAt)) return null;
            return block;
        }

        /// Фаза лише якщо блок дійсний для поточного кур'єра; незв'язний блок — як «нема».
        public static string Phase(Canon c) => Bound(c)?.Phase ?? "";

        public static bool CustodyOpen(Canon c)
        {
            // Custody requires an assigned courier, a pickup time and no delivery time.
            // Whitespace-only values count as absent.
            if (T(c.CourierSub).Length == 0 || T(c.PickedUpAt).Length == 0 || T(c.DeliveredAt).Length > 0) return false;
            var status = NormStatus(c.Status);
            if (CustodyActive.Contains(status)) return true;
            // A cancelled order stays in custody only while the bound block is returning, so the
            // goods can still be brought back.
            return CustodyCancelled.Contains(status) && Phase(c) == Returning;
        }

        public static Attempt? OpenAttempt(Canon c)
        {
            var block = Bound(c);
            if (block is null || block.Phase != PhaseUnavailable) return null;
            // Returns the latest attempt that has no decision and skips decided ones. It gives
            // null when every attempt is decided.
            return block.AttemptList.LastOrDefault(attempt => string.IsNullOrEmpty(attempt.Decision));
        }

        public static Return? OpenReturn(Canon c)
        {
            var block = Bound(c);
            // Ret counts only in the returning phase. A Ret left on a block in another phase is
            // ignored.
            if (block is null || block.Phase != Returning) return null;
            return block.Ret;
        }

        // ============================ Таймери ============================

        public static long? ParseMs(string? iso)
        {
            var trimmed = iso?.Trim();
            // Requiring 'T' rejects date-only strings and other text that lacks a time part.
            if (string.IsNullOrEmpty(trimmed) || !trimmed.Contains('T')) return null;
            // A string without an offset is read as UTC. One with an offset is converted to UTC.
            if (!DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)) return null;
            return parsed.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Overdue once now reaches or passes waitUntil, so equality already counts. A missing or
        /// unparsable deadline is never overdue.
        /// </summary>
        public static bool Overdue(Attempt? attempt, long nowMs)
            => ParseMs(attempt?.WaitUntil) is { } until && nowMs >= until;

        // ============================ Похідні ============================

        public static bool ReturnWork(Canon c) => CustodyOpen(c) && Phase(c) == Returning;
        /// <summary>
        /// True only for a cancelled order whose courier is still carrying it back under a bound
        /// returning block.
        /// </summary>
        public static bool CancelledWithCustody(Canon c) => CustodyCancelled.Contains(NormStatus(c.Status)) && ReturnWork(c);

        /// Замовлення готове й ще не взяте жодним кур'єром.
        public static bool Claimable(Canon c)
        {
            var status = NormStatus(c.Status);
            if (!Ready.Contains(status)) return false;
            // Requires a ready status, no assigned courier and no open custody.
            return T(c.CourierSub).Length == 0 && !CustodyOpen(c);
        }

        /// Зайнятість кур'єра замовленням. Порожній sub не робить замовлення зайнятим.
        public static bool CourierBusy(Canon c)
        {
            // A blank courier or any delivery time means not busy, whatever the status.
            if (T(c.CourierSub).Length == 0 || T(c.DeliveredAt).Length > 0) return false;
            var status = NormStatus(c.Status);
            // Unlike CustodyOpen, delivering makes the courier busy even before pickup.
            if (status == "delivering") return true;
            return CustodyOpen(c);
        }

        // ================ Гостьова фаза і трекінг ================

        public static string GuestPhase(Canon c)
        {
            // Without open custody the guest always sees the normal phase, even if a stale block
            // says otherwise.
            if (!CustodyOpen(c)) return "normal";
            var phase = Phase(c);
            // A returning status is enough here, even without a bound phase, as long as custody is
            // open.
            if (phase == Returning || NormStatus(c.Status) == Returning) return Returning;
            if (phase == PhaseUnavailable) return PhaseUnavailable;
            return "normal";
        }

        /// <summary>
        /// Tracking is offered only during plain delivery: any bound phase, unavailable or
        /// returning, hides it.
        /// </summary>
        public static bool GuestTrackAllowed(Canon c)
            => NormStatus(c.Status) == "delivering" && T(c.DeliveredAt).Length == 0 && Phase(c) == "";

        // MARK: маркер у runtime
        public static CustodyMarker? ParseCustody(JsonNode? raw)
        {
            if (raw is not JsonObject o) return null;
            var state = S(o, "state");
            // Only the two custody states are accepted. Any other state gives null.
            if (state != PhaseUnavailable && state != Returning) return null;
            return new CustodyMarker(
                State: state, HolderSub: S(o, "holderSub"), HolderName: Opt(o, "holderName"), PickedUpAt: S(o, "pickedUpAt"),
                Since: Opt(o, "since"), AttemptId: Opt(o, "attemptId"), WaitUntil: Opt(o, "waitUntil"),
                ReturnId: Opt(o, "returnId"), Reason: Opt(o, "reason"));
        }

        public static CustodyMarker? ValidCustody(string? status, JsonNode? raw)
        {
            var custody = ParseCustody(raw);
            // Holder and pickup time are required for both states.
            if (custody is null || custody.HolderSub.Length == 0 || custody.PickedUpAt.Length == 0) return null;
            var normalized = NormStatus(status);
            if (custody.State == PhaseUnavailable)
            {
                // Маркер недоступності дійсний лише з attemptId і під час доставки.
                if (string.IsNullOrEmpty(custody.AttemptId) || normalized != "delivering") return null;
                return custody;
            }
            // A returning marker needs a returnId and a status of returning or one of the
            // cancelled statuses.
            if (string.IsNullOrEmpty(custody.ReturnId)) return null;
            if (normalized != Returning && !CustodyCancelled.Contains(normalized)) return null;
            return custody;
        }

        // MARK: розкладання канала в очікуваний runtime-маркер
        public static CustodyMarker? ExpectedCustody(Canon c)
        {
            var block = Bound(c);
            // No marker without a bound phase or while custody is closed, so this agrees with
            // CustodyOpen.
            if (block is null || block.Phase.Length == 0 || !CustodyOpen(c)) return null;
            var holder = T(c.CourierSub);
            var picked = T(c.PickedUpAt);
            // A blank courier name becomes null.
            string? name = T(c.CourierName) is { Length: > 0 } n ? n : null;
            if (block.Phase == PhaseUnavailable)
            {
                var attempt = OpenAttempt(c);
                // In the unavailable phase with every attempt decided, no marker is built.
                if (attempt is null) return null;
                return new CustodyMarker(PhaseUnavailable, holder, name, picked,
                    Since: attempt.At.Length > 0 ? attempt.At : null, AttemptId: attempt.Id,
                    WaitUntil: attempt.WaitUntil, Reason: attempt.Reason);
            }
            // In the returning phase with no Ret, no marker is built.
            var ret = block.Ret;
            if (ret is null) return null;
            return new CustodyMarker(Returning, holder, name, picked,
                Since: ret.At.Length > 0 ? ret.At : null, ReturnId: ret.Id, Reason: ret.Reason);
        }

        // ============================ Команда (клієнт) ============================

        public sealed record Command(
            string Type, string Id, string HolderSub, string TakenAt,
            string? AttemptId = null, string? ReturnId = null,
            string? Reason = null, string? Note = null, string? ToStatus = null);

        /// <summary>
        /// Derives from ArgumentException, so handlers for argument errors also catch it.
        /// </summary>
        public sealed class InvalidCommandException(string message) : ArgumentException(message);

        /// Нормалізований сигнал команди; некоректна команда — InvalidCommandException.
        public static JsonObject BuildSignal(Command cmd)
        {
            // Type is compared untrimmed. Id and assignment are trimmed before they are checked
            // and stored.
            var type = cmd.Type;
            var id = cmd.Id.Trim();
            var holder = cmd.HolderSub.Trim();
            var taken = cmd.TakenAt.Trim();
            // Checks run in order: type, then id, then assignment. The first failure sets the
            // exception message.
            if (!CommandTypes.Contains(type)) throw new InvalidCommandException("courierLifecycleCmd: неизвестный тип " + type);
            if (!IdPattern.IsMatch(id)) throw new InvalidCommandException("courierLifecycleCmd: id не подходит под [A-Za-z0-9_-]{8,64}");
            if (holder.Length == 0 || taken.Length == 0) throw new InvalidCommandException("courierLifecycleCmd: нет назначения");

            var attemptId = T(cmd.AttemptId);
            var returnId = T(cmd.ReturnId);
            var reason = T(cmd.Reason);
            var note = T(cmd.Note);
            // Truncation happens after trimming. Example: a 300-character note keeps its first 280
            // characters.
            if (note.Length > NoteMax) note = note[..NoteMax];
            // retry_delivery must name its attempt and receive_return its return. The other two
            // types may omit these references.
            if (type == TypeRetryDelivery && attemptId.Length == 0) throw new InvalidCommandException("retry_delivery без attemptId");
            if (type == TypeReceiveReturn && returnId.Length == 0) throw new InvalidCommandException("receive_return без returnId");

            // Every signal carries v 1, type, id and the assignment. The switch below adds only
            // the fields that type uses, so extra inputs such as a returnId on retry are dropped.
            var cmdObject = new JsonObject
            {
                ["v"] = 1, ["type"] = type, ["id"] = id, ["holderSub"] = holder, ["takenAt"] = taken,
            };
            switch (type)
            {
                case TypeCustomerUnavailable:
                    if (reason.Length > 0) cmdObject["reason"] = reason;
                    if (note.Length > 0) cmdObject["note"] = note;
                    break;
                case TypeRetryDelivery:
                    cmdObject["attemptId"] = attemptId;
                    if (note.Length > 0) cmdObject["note"] = note;
                    break;
                case TypeReturnToVenue:
                    if (reason.Length > 0) cmdObject["reason"] = reason;
                    // attemptId is optional here. Resolve rejects this type with attempt_open
                    // while an attempt is open and no attemptId is given.
                    if (attemptId.Length > 0) cmdObject["attemptId"] = attemptId;
                    if (note.Length > 0) cmdObject["note"] = note;
                    break;
                case TypeReceiveReturn:
                    cmdObject["returnId"] = returnId;
                    var to = T(cmd.ToStatus);
                    if (ReceiveToStatuses.Contains(to)) cmdObject["toStatus"] = to;
                    if (note.Length > 0) cmdObject["note"] = note;
                    break;
            }
            // Wrapped under CmdKey so the body has the shape MixedKeys expects.
            return new JsonObject { [CmdKey] = cmdObject };
        }

        /// Ключі тіла, що не належать сигналу команди.
        public static IReadOnlyList<string> MixedKeys(JsonObject body)
        {
            // Without the command key the body is not a command, so nothing counts as mixed.
            if (!body.ContainsKey(CmdKey)) return Array.Empty<string>();
            // Example: a body with courierLifecycleCmd, chainId and status gives ["status"].
            return body.Select(pair => pair.Key).Where(key => !CommandSignalKeys.Contains(key)).ToList();
        }

        // MARK: точний збіг призначення
        private static bool SameAssignment(string holderSub, string takenAt, Command cmd)
            => holderSub == cmd.HolderSub.Trim() && takenAt == cmd.TakenAt.Trim();

        /// <summary>
        /// Gathers attempts from every record of the command's assignment. The current block's
        /// attempts count only if the block belongs to that assignment, and each history entry
        /// counts if its return does.
        /// </summary>
        private static List<Attempt> AllAttemptsOf(Block b, Command cmd)
        {
            var result = new List<Attempt>();
            if (SameAssignment(b.HolderSub, b.TakenAt, cmd)) result.AddRange(b.AttemptList);
            foreach (var entry in b.HistoryList)
                if (SameAssignment(entry.Ret.HolderSub, entry.Ret.TakenAt, cmd)) result.AddRange(entry.AttemptList);
            return result;
        }

        public static Resolution Resolve(Command cmd, Canon? canon)
        {
            // With no canon yet nothing can be judged, so the command stays pending.
            if (canon is null) return Resolution.Pending.Instance;
            var block = canon.Block;
            var id = cmd.Id.Trim();

            // Confirmation is checked before any rejection, so an applied command stays confirmed
            // after reassignment or closing. It reads the raw block, not Bound, and matches the
            // assignment on each record instead.
            if (block is not null)
            {
                var confirmed = cmd.Type switch
                {
                    TypeCustomerUnavailable => AllAttemptsOf(block, cmd).Any(attempt => attempt.Id == id),
                    TypeRetryDelivery => AllAttemptsOf(block, cmd).Any(attempt => attempt.Decision == "retry" && attempt.DecisionId == id),
                    TypeReturnToVenue => (block.Ret is { } r && r.Id == id && SameAssignment(r.HolderSub, r.TakenAt, cmd))
                        || block.HistoryList.Any(h => h.Ret.Id == id && SameAssignment(h.Ret.HolderSub, h.Ret.TakenAt, cmd)),
                    TypeReceiveReturn => block.HistoryList.Any(h => h.ReceiveId == id && SameAssignment(h.Ret.HolderSub, h.Ret.TakenAt, cmd)),
                    _ => false,
                };
                if (confirmed) return Resolution.Confirmed.Instance;
            }
            var status = NormStatus(canon.Status);
            var closed = T(canon.DeliveredAt).Length > 0 || status == "delivered";
            // The named return is already archived under this assignment, yet this command's id
            // was not its receipt, so it was received by another command. This check comes before
            // the assignment check and takes priority over stale_assignment.
            if (cmd.Type == TypeReceiveReturn && block is not null
                && block.HistoryList.Any(h => h.Ret.Id == T(cmd.ReturnId) && SameAssignment(h.Ret.HolderSub, h.Ret.TakenAt, cmd)))
                return new Resolution.Rejected("no_open_return");
            // Any difference from the order's current courier or takenAt makes the command stale.
            if (T(canon.CourierSub) != cmd.HolderSub.Trim() || T(canon.TakenAt) != cmd.TakenAt.Trim())
                return new Resolution.Rejected("stale_assignment");
            // A delivery time or a delivered status closes the order for every command type.
            if (closed) return new Resolution.Rejected("order_closed");

            var currentBlock = Bound(canon);
            // The phase comes from the bound block only, so a block from an earlier assignment
            // reads as no phase.
            var phase = currentBlock?.Phase ?? "";
            switch (cmd.Type)
            {
                case TypeCustomerUnavailable or TypeReturnToVenue:
                    // Cancelled orders accept neither a new attempt nor a new return.
                    if (CustodyCancelled.Contains(status)) return new Resolution.Rejected("order_closed");
                    if (phase == Returning) return new Resolution.Rejected("return_open");
                    // Only one unavailable attempt may be open at a time.
                    if (cmd.Type == TypeCustomerUnavailable && phase == PhaseUnavailable) return new Resolution.Rejected("attempt_open");
                    if (cmd.Type == TypeReturnToVenue && phase == PhaseUnavailable && T(cmd.AttemptId).Length == 0)
                        return new Resolution.Rejected("attempt_open"); // автоперехід неможливий без явного attemptId
                    return Resolution.Pending.Instance;
                case TypeRetryDelivery:
                    // The attempt is looked up in the bound block by trimmed attemptId. If it is
                    // not found, the command stays pending unless the order is cancelled or
                    // returning.
                    var attempt = currentBlock?.AttemptList.FirstOrDefault(a => a.Id == T(cmd.AttemptId));
                    if (CustodyCancelled.Contains(status)) return new Resolution.Rejected("order_closed");
                    if (!string.IsNullOrEmpty(attempt?.Decision)) return new Resolution.Rejected("no_open_attempt");
                    if (phase == Returning) return new Resolution.Rejected("no_open_attempt");
                    return Resolution.Pending.Instance;
                case TypeReceiveReturn:
                    // receive_return stays pending when no return is open or when the open one
                    // matches. It is rejected only when a different return is open.
                    var open = currentBlock is { Phase: Returning } ? currentBlock.Ret : null;
                    if (open is null || open.Id == T(cmd.ReturnId)) return Resolution.Pending.Instance;
                    return new Resolution.Rejected("no_open_return");
                default:
                    return Resolution.Pending.Instance;
            }
        }

        // ============================ Екранні режими ============================

        public enum HolderMode { NotMine, PrePickup, InTransit, Unavailable, Returning }

        public sealed record HolderView(
            HolderMode Mode, string? WaitUntil = null, bool Overdue = false,
            bool Cancelled = false, string? AttemptId = null, string? ReturnId = null)
        {
            /// <summary>
            /// The action flags depend only on Mode, so only InTransit allows completing, reporting
            /// unavailable or returning.
            /// </summary>
            public bool CanComplete => Mode == HolderMode.InTransit;
            public bool CanReportUnavailable => Mode == HolderMode.InTransit;
            public bool CanReturnToVenue => Mode == HolderMode.InTransit;
            public bool CanLegacyReturn => Mode == HolderMode.PrePickup;
            public bool CustomerContact => Mode != HolderMode.Returning;
            public bool RouteToVenue => Mode is HolderMode.PrePickup or HolderMode.Returning;
        }

        public sealed record DecisionSnapshot(string OrderId, string HolderSub, string TakenAt, HolderMode Mode, string? AttemptId = null, string? ReturnId = null);

        public enum ActionPhase { Sending, Waiting, Unconfirmed, Unknown, Rejected }
        public sealed record ActionState(string Type, ActionPhase Phase, string? RejectCode = null);

        public sealed record VenueNav(bool CanNavigate, string? AddressText, bool ShowNoCoordsHint);

        public static HolderView HolderViewOf(Garvora.Delivery.Models.CourierOrder order, string mySub, long nowMs)
        {
            // The canon drives the custody rules, while ownership and pickup checks below read the
            // order fields directly.
            var canon = order.LifecycleCanon();
            var status = NormStatus(order.Status);
            // With a blank mySub there is no ownership check: the mode comes from status and
            // pickup alone.
            if (string.IsNullOrWhiteSpace(mySub))
                return status == "delivering"
                    ? new HolderView(string.IsNullOrWhiteSpace(order.PickedUpAt) ? HolderMode.PrePickup : HolderMode.InTransit)
                    : new HolderView(HolderMode.NotMine);
            // CourierSub is trimmed but mySub is compared as given.
            if (T(order.CourierSub) != mySub) return new HolderView(HolderMode.NotMine);
            if (ReturnWork(canon))
                return new HolderView(HolderMode.Returning, Cancelled: CustodyCancelled.Contains(status), ReturnId: OpenReturn(canon)?.Id);
            // A returning status with open custody but no bound return still shows Returning,
            // without a ReturnId.
            if (status == Returning && CustodyOpen(canon)) return new HolderView(HolderMode.Returning);
            // Any status other than delivering, or a delivered order, is shown as not mine.
            if (status != "delivering" || T(order.DeliveredAt).Length > 0) return new HolderView(HolderMode.NotMine);
            if (T(order.PickedUpAt).Length == 0) return new HolderView(HolderMode.PrePickup);
            if (OpenAttempt(canon) is { } attempt)
                return new HolderView(HolderMode.Unavailable, attempt.WaitUntil, Overdue(attempt, nowMs), AttemptId: attempt.Id);
            return new HolderView(HolderMode.InTransit);
        }

        public static DecisionSnapshot? SnapshotOf(Garvora.Delivery.Models.CourierOrder order, string mySub, long nowMs)
        {
            var view = HolderViewOf(order, mySub, nowMs);
            // Only modes in which the courier has acted on a picked-up order produce a snapshot.
            if (view.Mode is HolderMode.NotMine or HolderMode.PrePickup) return null;
            var holder = T(order.CourierSub);
            var taken = T(order.TakenAt);
            if (holder.Length == 0 || taken.Length == 0) return null;
            // WaitUntil and Overdue are left out, so the passage of time alone never changes a
            // snapshot.
            return new DecisionSnapshot(order.OrderId, holder, taken, view.Mode, view.AttemptId, view.ReturnId);
        }

        public static bool StillApplies(DecisionSnapshot snapshot, Garvora.Delivery.Models.CourierOrder? live, string mySub, long nowMs)
        {
            if (live is null || live.OrderId != snapshot.OrderId) return false;
            var fresh = SnapshotOf(live, mySub, nowMs);
            // Record equality covers order, assignment, mode and ids. Example: once the attempt is
            // decided, the mode moves from Unavailable to InTransit and the snapshot no longer
            // applies.
            return fresh is not null && fresh == snapshot;
        }

        public static bool TrackBannerVisible(HolderMode mode, bool isMine, string? status, bool needsAttention)
        {
            // The banner shows only for the holder's own delivering order that needs attention,
            // outside the unavailable and returning modes.
            return needsAttention && isMine && NormStatus(status) == "delivering"
                && mode != HolderMode.Unavailable && mode != HolderMode.Returning;
        }

        public static VenueNav VenueNavOf(double? lat, double? lng, string? address)
        {
            var text = address?.Trim();
            var addressText = text is { Length: > 0 } ? text : null;
            // Navigation needs both coordinates present and finite. A single coordinate is not
            // enough.
            var can = lat is { } la && lng is { } lo && double.IsFinite(la) && double.IsFinite(lo);
            // The hint shows exactly when navigation is impossible, whether or not an address text
            // exists.
            return new VenueNav(can, addressText, !can);
        }

        // ============================ Запис команди (S3) ============================

        public static string? WriteRefusal(Exception t) => t switch
        {
            NotSignedInException => "no_credentials",
            InvalidOperationException op when op.Message.Contains("id-токен", StringComparison.Ordinal) => "no_credentials",
            StorageUnsupportedException => "write_unsupported",
            S3WriteError { Status: >= 400 and <= 499 and not (408 or 429) } error => ErrorRefusal(error),
            _ => null,
        };

        /// <summary>
        /// WriteRefusal calls this for 4xx statuses other than 408 and 429. Other statuses and
        /// unknown exceptions give null there.
        /// </summary>
        private static string ErrorRefusal(S3WriteError error)
        {
            var code = (error.Code ?? "").Trim();
            // Example: "courier_lifecycle_stale_assignment" gives "stale_assignment".
            if (code.StartsWith(RefusalPrefix, StringComparison.Ordinal)) return code[RefusalPrefix.Length..];
            // Without a prefixed code, 401 and 403 give write_forbidden and any other status gives
            // write_rejected.
            return error.Status is 401 or 403 ? "write_forbidden" : "write_rejected";
        }

        public static string? RefusalOf(bool success, string? error)
        {
            // A successful write has no refusal, even if an error text is also passed.
            if (success) return null;
            var code = (error ?? "").Trim();
            if (code.StartsWith(RefusalPrefix, StringComparison.Ordinal)) code = code[RefusalPrefix.Length..];
            // The prefix is stripped when present. An empty or missing error gives write_failed.
            return code.Length > 0 ? code : "write_failed";
        }
    }
}
