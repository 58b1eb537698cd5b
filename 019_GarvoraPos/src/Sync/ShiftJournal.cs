using Garvora.Pos.Money;
using Garvora.Sync;
using Garvora.Sync.Autonomy;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Sync;

/// <summary>
/// Journals the shift commands (open / movement / close) exactly like a sale, so they survive restart,
/// retry in order, and leave visible state. A movement or close is ordered after the shift's local open
/// via `deps`.
/// </summary>
public sealed class ShiftJournal
{
    public const string Endpoint = "cash-shift";
    public const string ActionOpen = "open";
    public const string ActionMovement = "movement";
    public const string ActionClose = "close";
    public const string TypeOpen = "shift.open";
    public const string TypeClose = "shift.close";

    /// <summary>Money-intent types for cash movements.</summary>
    public const string TypeCashIn = "cash.in";
    public const string TypeCashOut = "cash.out";

    /// <summary>
    /// Failure code when the command was journaled but its outcome could not be confirmed.
    /// </summary>
    public const string ShiftUncertain = "shift_uncertain";
    private const string LocalPrefix = "local-";
    private const string StationRefused = "station_refused:";

    /// <summary>Resolves the live engine at write time.</summary>
    private readonly Func<SyncEngine?> _engine;
    private readonly Func<string, string> _takeResponse;
    private readonly long _settleTimeoutMs;
    private readonly Func<long> _clock;

    public ShiftJournal(Func<SyncEngine?> engine, Func<string, string> takeResponse, long settleTimeoutMs = 4000, Func<long>? clock = null)
    {
        _engine = engine;
        _takeResponse = takeResponse;
        _settleTimeoutMs = settleTimeoutMs;
        // The default clock gives Unix milliseconds; the same clock feeds id generation and the
        // settle timeout.
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Journals an open; <c>Result</c> carries the operation id to pass to <see cref="LocalShiftId"/>.</summary>
    public Task<Result> OpenAsync(string locationId, double openingFloat, string? note, CancellationToken ct = default,
        CashCount? count = null)
    {
        // The open's operation id also becomes the local shift id, through LocalShiftId.
        var op = Uuid7.Generate(_clock());
        var payload = new JsonObject
        {
            ["action"] = ActionOpen,
            ["locationId"] = locationId,
            ["openingFloat"] = openingFloat,
        };
        if (!string.IsNullOrWhiteSpace(note)) payload["note"] = note;
        if (!CashCounting.IsEmpty(count)) payload["openingCount"] = count!.ToJson();
        payload["opId"] = op;
        return RunAsync(op, RequestOf(locationId, ActionOpen, TypeOpen, payload, [], op), ct);
    }

    /// <summary>
    /// Journals a cash-in/out. <paramref name="operationId"/> is optional so a UI screen can generate and remember one
    /// id across retries after a timeout; <paramref name="movementOpId"/> stays compatible with older callers.
    /// </summary>
    public Task<Result> MovementAsync(
        string locationId, string shiftId, string type, double amount, string? reason,
        string? movementOpId = null, CancellationToken ct = default, string? operationId = null,
        SupplierPayout? payout = null)
    {
        var op = operationId ?? Uuid7.Generate(_clock());
        var payload = new JsonObject
        {
            ["action"] = ActionMovement,
            ["locationId"] = locationId,
            ["shiftId"] = shiftId,
            ["type"] = type,
            ["amount"] = amount,
        };
        if (!string.IsNullOrWhiteSpace(reason)) payload["reason"] = reason;
        // The journal operation id stays `op`, but the payload's opId can carry a caller-supplied
        // movement id, so both ids must be kept stable across retries.
        payload["opId"] = string.IsNullOrWhiteSpace(movementOpId) ? op : movementOpId;
        // Optional supplier payout details are written into the payload.
        payout?.WriteTo(payload);
        // The money intent matches the action's effect on money:
        // a pay_in brings cash in (`cash.in`), anything else takes cash out (`cash.out`).
        var intentType = type == "pay_in" ? TypeCashIn : TypeCashOut;
        return RunAsync(op, RequestOf(locationId, ActionMovement, intentType, payload, DepsOf(shiftId), op), ct);
    }

    /// <summary>Journals a close, dep-ordered after the shift's local open when it is not yet acknowledged.</summary>
    public Task<Result> CloseAsync(string locationId, string shiftId, double countedCash, string? note, CancellationToken ct = default, JsonObject? local = null,
        CloseExtras? extras = null)
    {
        var op = Uuid7.Generate(_clock());
        var payload = new JsonObject
        {
            ["action"] = ActionClose,
            ["locationId"] = locationId,
            ["shiftId"] = shiftId,
            ["countedCash"] = countedCash,
        };
        if (!string.IsNullOrWhiteSpace(note)) payload["note"] = note;
        // The open isn't acked yet — `deps` orders the close after it so the station never
        // sees a close for a shift it doesn't know. Sales reference the shift id the same way.
        payload["opId"] = op;
        // Local details travel with the close as a copy.
        if (local is not null) payload["local"] = local.DeepClone();
        // The counted drawer and the count policy travel with the close; the journal's op id stays.
        extras?.WriteTo(payload);
        payload["opId"] = op;
        return RunAsync(op, RequestOf(locationId, ActionClose, TypeClose, payload, DepsOf(shiftId), op), ct);
    }

    /// <summary>True while any shift command for the location is still journaled.</summary>
    public async Task<bool> HasPendingAsync(string locationId)
    {
        var engine = _engine();
        if (engine is null) return false;
        try
        {
            // Every shift command for a location shares one entity key, so any remaining record
            // means pending work.
            return (await engine.Journal.EntityRecordsAsync(Entity(locationId)).ConfigureAwait(false)).Count > 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // If the local journal cannot be read, fail closed: report pending work.
            return true;
        }
    }

    /// <summary>
    /// Only a local id ("local-&lt;openOp&gt;") adds a dependency on that open; an acknowledged
    /// station id yields no deps, so the command is not ordered behind anything.
    /// </summary>
    private static IReadOnlyList<string> DepsOf(string shiftId) =>
        OpenOpOf(shiftId) is { } openOp ? [openOp] : [];

    /// <summary>The request shape every shift command shares — entity, store scope and the station routing.</summary>
    private static CommandRequest RequestOf(string locationId, string action, string type, JsonObject payload, IReadOnlyList<string> deps, string op)
    {
        var request = RpcCommands.Request(Endpoint, action, type, Entity(locationId), true, payload, locationId, deps, op);
        // The money intent is derived from the finished payload JSON, so it must be computed after
        // RequestOf has serialised the payload.
        return request with { V2 = PosMoneyIntents.ForShift(request.PayloadJson) };
    }

    private async Task<Result> RunAsync(string op, CommandRequest request, CancellationToken ct)
    {
        var engine = _engine();
        // With no live engine nothing is journaled, so no operation id is returned.
        if (engine is null) return new Result.Failed(null, "journal_write_failed");
        switch (await CommandAwait.SubmitAndAwaitAsync(engine, request, _settleTimeoutMs, _clock, ct).ConfigureAwait(false))
        {
            case AwaitOutcome.Applied:
                // The response body is looked up by the same operation id used to submit.
                return new Result.Applied(op, _takeResponse(op));
            case AwaitOutcome.Pending:
                return new Result.Pending(op);
            case AwaitOutcome.Rejected rejected:
                return new Result.Failed(op, rejected.Code);
            case AwaitOutcome.Quarantined quarantined:
                return new Result.Failed(op, quarantined.Reason ?? "quarantined");
            case AwaitOutcome.PaymentUncertain:
                // The intent is durable but its outcome was never observed.
                return new Result.Failed(op, ShiftUncertain);
            case AwaitOutcome.WriteFailed:
                return new Result.Failed(null, "journal_write_failed");
            // This case must stay ahead of the general Invalid case, or refusals would keep their
            // prefix.
            case AwaitOutcome.Invalid invalid when invalid.Message.StartsWith(StationRefused, StringComparison.Ordinal):
                // A station refusal: preserve the machine code rather than masking it as an infrastructure failure.
                return new Result.Failed(null, invalid.Message[StationRefused.Length..]);
            // Any other invalid outcome passes its message through unchanged as the failure code.
            case AwaitOutcome.Invalid invalid:
                return new Result.Failed(null, invalid.Message);
            default:
                // An unrecognised outcome keeps the operation id so the command can still be
                // traced.
                return new Result.Failed(op, "unknown");
        }
    }

    public static string Entity(string locationId) => "shift:" + locationId;

    /// <summary>The journal id a local shift's sales reference until the open is acknowledged.</summary>
    public static string LocalShiftId(string openOperationId) => LocalPrefix + openOperationId;

    /// <summary>The open operation behind a local shift id, or <c>null</c> for an acknowledged station id.</summary>
    public static string? OpenOpOf(string? shiftId) =>
        shiftId is not null && shiftId.StartsWith(LocalPrefix, StringComparison.Ordinal) && shiftId.Length > LocalPrefix.Length
            ? shiftId[LocalPrefix.Length..] : null;

    /// <summary>Remap the ids a shift-open response hands back (empty for any other action).</summary>
    public static IReadOnlyDictionary<string, string> Ids(RpcCommands.Route route, string operationId, JsonObject response)
    {
        // Only an open response carries a shift id to remap; every other route returns an empty
        // map.
        if (route.Endpoint != Endpoint || route.Action != ActionOpen)
            return new Dictionary<string, string>();
        // Only a string `shift.id` is accepted; a missing, non-object or non-string value yields
        // no remap.
        var station = response["shift"] is JsonObject shift && shift["id"] is JsonValue id && id.TryGetValue<string>(out var v) ? v : null;
        // Maps "local-<operationId>" to the station id, so references made before the
        // acknowledgement can be rewritten.
        return string.IsNullOrEmpty(station) ? new Dictionary<string, string>() : new Dictionary<string, string> { [LocalShiftId(operationId)] = station };
    }

    /// <summary>Outcome of a journaled shift command.</summary>
    public abstract record Result
    {
        /// <summary>
        /// The private constructor limits Result to the three nested cases.
        /// </summary>
        private Result() { }

        public sealed record Applied(string OperationId, string Body) : Result;

        /// <summary>Stored for later replay — offline or in flight.</summary>
        public sealed record Pending(string OperationId) : Result;

        public sealed record Failed(string? OperationId, string Code) : Result;
    }
}

public sealed class ShiftCommandException : InvalidOperationException
{
    public ShiftCommandException(string code) : base(code) => Code = code;

    public string Code { get; }
}
