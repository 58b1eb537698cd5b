using System.Text.Json.Nodes;
using Garvora.Pos.Money;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Sync;

/// <summary>
/// Records and refunds a completed sale as journal commands. The outcome is
/// awaited from the server, then the local receipt mirror is minted from the
/// applied payload.
///
/// <para>After the settle window (4s by default) a command may still be
/// without an outcome. The receipt then stays "in flight": <see cref="Result.Pending"/>,
/// and a later "check again" re-sends with the SAME opId. <b>Never an error
/// banner, never a second charge</b>: the opId makes the later outcome
/// idempotent server-side. <b>Rejected/quarantined</b> is a genuine failure:
/// re-ringing then carries a NEW opId.</para>
/// </summary>
public sealed class ReceiptsJournal(
    Func<SyncEngine?> engine,
    Func<string, string> takeResponse,
    long settleTimeoutMs = 4000,
    Func<long>? clock = null)
{
    public const string Endpoint = "receipts";
    public const string ActionRecord = "record";
    public const string ActionRefund = "refund";
    public const string TypeRecord = "order.payment.add";
    public const string TypeRefund = "order.refund.add";

    /// <summary>Failure code surfaced when the await reports the payment as uncertain.</summary>
    public const string ReceiptUncertain = "receipt_uncertain";

    private const string StationRefused = "station_refused:";

    private readonly Func<long> _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// Record a completed sale as one order.payment.add command. Every retry
    /// (the "check again" button included) re-sends the SAME opId: exactly-once
    /// server-side.
    /// </summary>
    public async Task<Result> RecordAsync(JsonObject doc, string? orderId = null,
        string? operationId = null, CancellationToken ct = default)
    {
        string onKey = S(doc, "opId") ?? throw new ArgumentException("record body without opId", nameof(doc));
        SyncEngine? e = engine();
        string entity = Entity(onKey);
        string route = RpcCommands.RouteOf(Endpoint, "record");
        // an in-flight/applied command on this receipt's entity wins: its opId
        // is reused instead of writing a second payment. A read failure surfaces
        // as a recoverable failure, never as a false "money not written" that
        // invites a retry racing the still-applying first charge.
        string? orderEntity = string.IsNullOrWhiteSpace(orderId) ? null : SignalRoutes.OrderEntity(orderId);
        IReadOnlyList<CommandRecord> receiptRecords = Array.Empty<CommandRecord>();
        IReadOnlyList<CommandRecord> orderRecords = Array.Empty<CommandRecord>();
        if (e is not null)
        {
            try
            {
                receiptRecords = await e.Journal.EntityRecordsAsync(entity).ConfigureAwait(false);
                if (orderEntity is not null)
                    orderRecords = await e.Journal.EntityRecordsAsync(orderEntity).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Nothing was submitted yet, so no opId is returned; the caller cannot mistake
                // this for a pending charge.
                return new Result.Failed(null, "journal_write_failed");
            }
        }

        // Only a non-failed record command on this receipt's entity is reused; a failed one gets
        // no reuse, so re-ringing after a rejection mints a fresh opId.
        string? existing = receiptRecords.FirstOrDefault(r => r.Route == route && r.State != CommandState.Rejected)?.OperationId;
        // The journal's opId wins over the caller's operationId, which wins over a new UUIDv7 taken
        // from the injected clock, so tests with a fixed clock get repeatable ids.
        string op = existing ?? operationId ?? Uuid7.Generate(_clock());
        // the order's own create/payment commands that have not failed ride
        // along as members of the payment command.
        IEnumerable<string?> fallbackRouteBatches = orderRecords
            .Where(r => r.State != CommandState.Rejected
                && r.Type is "order.create" or TypeRecord)
            .Select(r => r.OperationId);
        // the open shift's command joins the members when there is one.
        string? open = ShiftJournal.OpenOpOf(S(doc, "shiftId"));
        string[] openMembers = open is null ? [] : [open];
        // Distinct drops a create or payment op listed twice and the shift op when it is already a
        // member; the list keeps the order's own commands first.
        List<string> fallbackMembers = fallbackRouteBatches.Concat(openMembers).Distinct().ToList()!;
        CommandRequest request = RpcCommands.Request(Endpoint, ActionRecord, TypeRecord, entity,
            true, doc, S(doc, "locationId"), fallbackMembers, op);
        // The money intent is built from the request's serialized payload, so it describes exactly
        // what the command sends.
        request = request with { V2 = PosMoneyIntents.ForReceiptRecord(request.PayloadJson) };
        return await RunAsync(request, ct).ConfigureAwait(false);
    }

    public Task<Result> RefundAsync(JsonObject doc, long amountMinor, string operationId, CancellationToken ct = default)
    {
        if (S(doc, "opId") is null) throw new ArgumentException("refund body without opId", nameof(doc));
        // A refund body without originalReceiptId falls back to the entity "receipt:", an empty
        // key, instead of throwing.
        CommandRequest request = RpcCommands.Request(Endpoint, ActionRefund, TypeRefund, Entity(S(doc, "originalReceiptId") ?? ""),
            true, doc, S(doc, "locationId"), null, operationId);
        V2Intent? refundIntent = PosMoneyIntents.ForReceiptRefund(request.PayloadJson, amountMinor);
        // When no money intent can be built for the refund, a plain receipt intent keyed by the
        // body's opId is used so the command still carries V2.
        refundIntent ??= new V2Intent("receipt", S(doc, "opId")!,
            new V2Body(request.PayloadJson, null, null, null), null, TypeRefund, true, true, false);
        request = request with { V2 = refundIntent };
        return RunAsync(request, ct);
    }

    /// <summary>True while a record/refund command for this receipt is pending locally -- the
    /// journal survives restart, so this is how the sale screen re-discovers an in-flight op
    /// on reopen. A read failure is reported as PENDING, not absent: a still-open draft
    /// would otherwise reopen as a fresh cart whose record carries a NEW opId, while the
    /// timed-out op may have applied server-side.</summary>
    public async Task<bool> HasPendingAsync(string entity)
    {
        SyncEngine? e = engine();
        // With no engine there is no journal to read, so nothing is reported as pending.
        if (e is null) return false;
        // Only a record still on its way counts: an applied one has left the journal, and a rejected,
        // conflicting or quarantined one stays only for the user and is a failure, not in flight.
        try { return (await e.Journal.EntityRecordsAsync(entity).ConfigureAwait(false))
            .Any(r => !r.IsQuarantined && r.State is CommandState.Pending or CommandState.Submitted or CommandState.Uncertain); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return true; }
    }

    private async Task<Result> RunAsync(CommandRequest request, CancellationToken ct)
    {
        SyncEngine? e = engine();
        // Without an engine nothing can be journaled; the null opId marks that no command exists
        // to retry.
        if (e is null) return new Result.Failed(null, "journal_write_failed");
        string op = request.OperationId;
        AwaitOutcome outcome = await CommandAwait.SubmitAndAwaitAsync(e, request, settleTimeoutMs, _clock, ct)
            .ConfigureAwait(false);
        return outcome switch
        {
            AwaitOutcome.Applied => Applied(op),
            AwaitOutcome.Pending => new Result.Pending(op),
            AwaitOutcome.Rejected r => new Result.Failed(op, r.Code),
            AwaitOutcome.Quarantined q => new Result.Failed(op, q.Reason ?? "quarantined"),
            AwaitOutcome.PaymentUncertain => new Result.Failed(null, ReceiptUncertain),
            AwaitOutcome.WriteFailed => new Result.Failed(null, "journal_write_failed"),
            // a station refusal keeps its code so the surface can show the
            // dedicated copy instead of the generic send problem
            AwaitOutcome.Invalid i when i.Message.StartsWith(StationRefused, StringComparison.Ordinal) =>
                new Result.Refused(i.Message[StationRefused.Length..]),
            AwaitOutcome.Invalid i => new Result.Failed(null, i.Message),
            _ => new Result.Failed(op, "unknown"),
        };
    }

    private Result.Applied Applied(string op)
    {
        // The response body is taken by opId once the outcome is applied.
        string body = takeResponse(op);
        Receipt? receipt = null;
        try
        {
            JsonNode? node = JsonText.ParseObject(body)?["receipt"];
            receipt = node is null ? null : MoneyApi.Decode<Receipt>(node);
        }
        catch { /* a body without a decodable receipt still counts as applied */ }
        return new Result.Applied(op, body, receipt);
    }

    /// <summary>All record/refund commands for one receipt share ONE entity key.</summary>
    public static string Entity(string receiptKey) => "receipt:" + receiptKey;

    /// <summary>The refund's deterministic derived opId (rfn_{paymentOpId}):
    /// stable over payment retries, unique per payment.</summary>
    public static string RefundOpId(string operationId) => "rfn_" + operationId;

    private static string? S(JsonObject o, string key)
    {
        string? s = JsonText.Str(o, key);
        // An empty string counts as absent, so an opId of "" fails the opId checks just like a
        // missing one.
        return s is null || s.Length == 0 ? null : s;
    }

    public abstract record Result
    {
        /// <summary>
        /// The private constructor limits results to the four nested kinds, so switches over Result
        /// see a closed set.
        /// </summary>
        private Result() { }

        /// <summary>receipt = the authoritative mirror minted from the server's
        /// applied payload. Null only when the body carried no decodable receipt.</summary>
        public sealed record Applied(string OperationId, string Body, Receipt? Receipt) : Result;
        public sealed record Pending(string OperationId) : Result;
        /// <summary>
        /// OperationId is set for server verdicts (rejected, quarantined) and null when nothing
        /// reached the journal or the payment is uncertain.
        /// </summary>
        public sealed record Failed(string? OperationId, string Code) : Result;
        /// <summary>The station refused this command: money NOT written; the code
        /// selects the dedicated copy.</summary>
        public sealed record Refused(string Code) : Result;
    }
}
