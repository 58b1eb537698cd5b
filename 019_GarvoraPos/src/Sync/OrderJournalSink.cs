using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Sync;

namespace Garvora.Pos.Sync;

/// <summary>
/// The POS order command sink. An order command is recorded in the durable command journal
/// through the sync engine, and the caller sees the result derived from the journal.
///
/// Dependency rule: an update depends on every create of the same order that has not been
/// bootstrapped yet. An order command carrying a shift payment depends on the open operation
/// of that shift.
/// </summary>
public sealed class OrderJournalSink : ISignalCommandSink
{
    /// <summary>
    /// Blocked outcome code for a command whose payment state could not be settled; the caller must
    /// not treat it as either paid or unpaid.
    /// </summary>
    public const string PaymentUncertain = "payment_uncertain";

    /// <summary>
    /// The durable journal could not record the decision. The command fails closed and nothing
    /// is acknowledged.
    /// </summary>
    public const string JournalWriteFailed = "journal_write_failed";

    /// <summary>
    /// Resolved on every submit rather than captured, so a null engine at submit time fails closed
    /// instead of throwing.
    /// </summary>
    private readonly Func<SyncEngine> _engine;
    /// <summary>
    /// Defaults to a resolver that always yields null, so a missing location stays null instead of
    /// failing the submit.
    /// </summary>
    private readonly Func<string, string?> _locationOf;
    private readonly long _settleTimeoutMs;
    private readonly Func<long>? _clock;
    private readonly Func<string>? _signalId;

    /// <summary>The envelope type of every courier lifecycle action.</summary>
    public const string LifecycleEnvelopeType = "courier.lifecycle";

    /// <summary>
    /// The settle timeout bounds how long a submit waits for the journal outcome before reporting
    /// it as pending.
    /// </summary>
    public OrderJournalSink(Func<SyncEngine> engine, Func<string, string?>? locationOf = null,
        long settleTimeoutMs = 4000L, Func<long>? clock = null,
        Func<string>? signalId = null)
    {
        _engine = engine;
        _locationOf = locationOf ?? (_ => null);
        _settleTimeoutMs = settleTimeoutMs;
        _clock = clock;
        _signalId = signalId;
    }

    public OrderJournalSink(SyncEngine engine, Func<string, string?>? locationOf = null,
        long settleTimeoutMs = 4000L, Func<long>? clock = null)
        : this(() => engine, locationOf, settleTimeoutMs, clock)
    { }

    /// <summary>Builds a courier command (order.confirm/cancel/collected/record_unsuccessful_visit).</summary>
    public static SignalCommand OrderCommand(string action, string domainFolder, string orderId, JsonObject payload) =>
        new(new SignalTarget.Order(domainFolder, orderId, action), "", payload);

    /// <summary>
    /// Dependencies and location are computed before the request is built; a failure in any of
    /// those steps returns a failed result and nothing is submitted.
    /// </summary>
    public async Task<SignalResult> SubmitAsync(SignalCommand command, CancellationToken ct = default)
    {
        // Fail closed: without an engine the decision cannot become durable.
        var engine = _engine();
        if (engine is null)
        {
            return new SignalResult(false, "failed", Error: JournalWriteFailed);
        }

        CommandRequest request;
        try
        {
            var dependencies = new List<string>();
            if (command.Target is SignalTarget.Order o)
            {
                if (o.Action == "update")
                {
                    // An update must not be sent ahead of the create of the same order, so it
                    // waits on every create that is not yet bootstrapped.
                    dependencies.AddRange(await PendingCreatesAsync(engine, SignalRoutes.OrderEntity(o.OrderId))
                        .ConfigureAwait(false));
                }

                var shiftId = ShiftIdOf(command.Payload);
                // A payment inside a shift must follow that shift's open operation; with no shift
                // id or no open operation nothing is added.
                var openOp = ShiftJournal.OpenOpOf(shiftId);
                if (openOp is not null)
                {
                    dependencies.Add(openOp);
                }
            }

            var locationId = command.LocationId;
            // The explicit location wins; the folder lookup is only a fallback, and a throwing
            // resolver degrades to no location.
            if (string.IsNullOrEmpty(locationId) && command.Target is SignalTarget.Order o2)
            {
                try { locationId = _locationOf(o2.DomainFolder); }
                catch (Exception) { locationId = null; }
            }

            // Distinct keeps an operation id listed once even when it arrives both as a pending
            // create and as the shift open.
            request = SignalRoutes.Request(command with { LocationId = locationId },
                dependencies.Distinct().ToList(), _signalId);
            if (command.Target is SignalTarget.Order)
            {
                // A courier lifecycle action is journaled under the lifecycle envelope type.
                // A valid lifecycle id becomes the operation id; a malformed one leaves it unset.
                var lifecycleId = LifecycleCommandId(command.Payload);
                if (lifecycleId is not null)
                {
                    // A lifecycle id that fails UUIDv7 validation still switches the envelope
                    // type, but the operation id is left unset rather than reusing the malformed
                    // value.
                    request = request with
                    {
                        Type = LifecycleEnvelopeType,
                        OperationId = Uuid7.IsValid(lifecycleId) ? lifecycleId : null,
                    };
                }
            }
        }
        catch (JournalWriteException)
        {
            // The durable journal refused the record: the command is never reported as accepted.
            return new SignalResult(false, "failed", Error: JournalWriteFailed);
        }
        catch (Exception e)
        {
            // Any other failure while building the request is reported as failed with its message,
            // never as accepted.
            return new SignalResult(false, "failed", Error: e.Message);
        }

        // Runs outside the try block, so exceptions from the await itself are not turned into a
        // result here.
        var outcome = await CommandAwait.SubmitAndAwaitAsync(engine, request,
            _settleTimeoutMs, _clock, ct).ConfigureAwait(false);
        return Result(outcome);
    }

    /// <summary>The trimmed client-minted lifecycle command id of a courier lifecycle action,
    /// or null when it is absent or blank.</summary>
    public static string? LifecycleCommandId(JsonObject payload) =>
        payload["courierLifecycleCmd"] is JsonObject o
            && o["id"] is JsonValue v
            && v.TryGetValue<string>(out var id) && id.Trim().Length > 0
                ? id.Trim() : null;

    /// <summary>
    /// Maps the await outcome to the two-field <see cref="SignalResult"/> vocabulary. An applied
    /// command is a `success`, a pending one is `pending`, and a rejection is `conflict` or
    /// `failed` with its code and operation.
    /// </summary>
    public static SignalResult Result(AwaitOutcome outcome) => outcome switch
    {
        AwaitOutcome.Applied a => new SignalResult(true, "success", OperationId: a.OperationId),
        AwaitOutcome.Pending p => new SignalResult(true, "pending", Error: p.Detail, OperationId: p.OperationId),
        AwaitOutcome.Rejected r => new SignalResult(false, r.Conflict ? "conflict" : "failed",
            Error: r.Code, OperationId: r.OperationId),
        AwaitOutcome.Quarantined q => new SignalResult(false, "failed", Error: q.Reason, OperationId: q.OperationId),
        AwaitOutcome.PaymentUncertain => new SignalResult(false, "blocked", Error: PaymentUncertain),
        AwaitOutcome.WriteFailed => new SignalResult(false, "failed", Error: JournalWriteFailed),
        AwaitOutcome.Invalid i => new SignalResult(false, "failed", Error: i.Message),
        _ => new SignalResult(false, "failed", Error: "unknown"),
    };

    /// <summary>
    /// Only creates still outside the bootstrapped state count; a bootstrapped create needs no
    /// ordering.
    /// </summary>
    private static async Task<IReadOnlyList<string>> PendingCreatesAsync(SyncEngine engine, string entity)
    {
        // A journal read failure surfaces as a journal write failure; cancellation propagates.
        IReadOnlyList<CommandRecord> records;
        try
        {
            records = await engine.Journal.EntityRecordsAsync(entity).ConfigureAwait(false);
        }
        catch (JournalWriteException)
        {
            // Rethrown unchanged so it is not wrapped a second time by the catch below.
            throw;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Wrapped so the submit maps it to journal_write_failed and fails closed.
            throw new JournalWriteException("command journal read failed: " + e.Message, e);
        }
        return records.Where(r => r.Type == "order.create" && r.State != CommandState.Rejected)
            .Select(r => r.OperationId).ToList();
    }

    private static string? ShiftIdOf(JsonObject payload) =>
        payload["posPayment"] is JsonObject p && p["shiftId"] is JsonValue v && v.TryGetValue<string>(out var s)
            ? s : null;
}
