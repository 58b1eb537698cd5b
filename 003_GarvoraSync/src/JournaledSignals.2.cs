using Garvora.Core.Models;
using Garvora.Core.Signal;
using System.Text.Json.Nodes;
namespace Garvora.Sync;

/// <summary>
/// The journaled adapter behind the direct-signal path (sync.md §4.1/§4.6, platform.md §7.3). <see cref="SubmitAsync"/> maps the
/// signal command into a durable journal command, submits it and awaits its outcome for at most the configured
/// timeout (<b>6 seconds</b> by default) before answering <c>pending</c>.
/// </summary>
public sealed class JournaledSignals(Func<SyncEngine?> engine, long timeoutMs = 6000, Func<string>? signalId = null) : ISignalCommandSink
{
    private const string LocalShiftPrefix = "local-";
    private Func<SyncEngine?> _engine = engine;
    private long _timeoutMs = timeoutMs;
    /// <summary>
    /// Signal ids default to a generated one per request; tests or hosts may inject a fixed
    /// generator.
    /// </summary>
    private readonly Func<string> _signalId = signalId ?? (() => SignalFile.SignalId(null));

    /// <inheritdoc />
    public async Task<SignalResult> SubmitAsync(SignalCommand command, CancellationToken ct = default)
    {
        SyncEngine? e = _engine();
        // With no engine the submit fails as a journal write failure, never as pending.
        if (e is null)
            return new SignalResult(false, "failed", null, "journal_write_failed", null);
        CommandRequest request;
        try
        {
            IReadOnlyList<string> deps = await OpenCreateDepsAsync(command, e.Journal).ConfigureAwait(false);
            request = SignalRoutes.Request(command, deps, _signalId);
        }
        catch (JournalWriteException) { return new SignalResult(false, "failed", null, "journal_write_failed", null); }
        catch (Exception ex) { return new SignalResult(false, "failed", null, ex.Message, null); }
        SignalResult result = Result(await CommandAwait.SubmitAndAwaitAsync(e, request, _timeoutMs, null, ct).ConfigureAwait(false));
        // The payment hook fires only on success, which includes the pending answer, and only for
        // an order target whose payload carries a posPayment object.
        if (result.Success && OnPayment is { } onPayment && command.Target is SignalTarget.Order orderTarget && command.Payload["posPayment"] is JsonObject)
        {
            try
            {
                // Hook failures are swallowed so they cannot turn an already-journaled success
                // into a failure.
                onPayment(orderTarget.OrderId, command.Payload);
            }
            catch (Exception)
            {
            }
        }
        return result;
    }

    /// <summary>Invoked with the order id and payload after an order signal carrying a payment succeeds.</summary>
    public Action<string, JsonObject>? OnPayment { get; set; }

    /// <summary>
    /// Maps a journaled await outcome to the legacy result envelope (platform.md §7.3). A confirmed-but-unspecified
    /// payment is reported FAILED (<c>Success=false</c>, <c>error=payment_uncertain</c>) so the caller shows a
    /// recoverable message instead of success. A journal-write or invalid-input failure is reported FAILED with the
    /// reason so the host never mistakes it for success or pending.
    /// </summary>
    public static SignalResult Result(AwaitOutcome outcome) => outcome switch
    {
        AwaitOutcome.Applied a => new SignalResult(true, "success", null, null, a.OperationId),
        AwaitOutcome.Pending p => new SignalResult(true, "pending", null, null, p.OperationId),
        AwaitOutcome.Rejected r => new SignalResult(false, "failed", null, r.Code, r.OperationId),
        AwaitOutcome.Quarantined q => new SignalResult(false, "failed", null, q.Reason ?? "quarantined", q.OperationId),
        AwaitOutcome.PaymentUncertain => new SignalResult(false, "failed", null, "payment_uncertain", null),
        AwaitOutcome.WriteFailed => new SignalResult(false, "failed", null, "journal_write_failed", null),
        AwaitOutcome.Invalid i => new SignalResult(false, "failed", null, i.Message, null),
        _ => new SignalResult(false, "failed", null, "unknown", null)
    };

    /// <summary>
    /// The operations an order signal must wait on (sync.md §3): for any non-create action, every open
    /// <c>order.create</c> on the same order; and for a payment on a locally opened shift, that shift's operation.
    /// </summary>
    private static async Task<IReadOnlyList<string>> OpenCreateDepsAsync(SignalCommand command, CommandJournal journal)
    {
        if (command.Target is not SignalTarget.Order orderTarget)
            return [];
        List<string> deps = [];
        // A create waits on no earlier create; other actions on the order wait on every create not
        // rejected or quarantined.
        if (orderTarget.Action != "create")
        {
            // Every non-terminal order.create on this order's entity.
            string entity = SignalRoutes.OrderEntity(orderTarget.OrderId);
            try
            {
                IReadOnlyList<CommandRecord> records = await journal.EntityRecordsAsync(entity).ConfigureAwait(false);
                deps.AddRange(records
                    .Where(r => r.Type == "order.create" && r.State is not CommandState.Rejected && !r.IsQuarantined)
                    .Select(r => r.OperationId));
            }
            catch (JournalWriteException) { throw; }
            catch (Exception e) when (e is not OperationCanceledException) { throw new JournalWriteException("command journal read failed: " + e.Message, e); }
        }
        // A shift id like "local-abc" becomes a dependency on operation "abc"; the bare prefix
        // "local-" alone is ignored.
        if (command.Payload["posPayment"] is JsonObject openShift && openShift["shiftId"] is JsonValue sv
            && sv.TryGetValue<string>(out string? shiftId) && shiftId.StartsWith(LocalShiftPrefix, StringComparison.Ordinal)
            && shiftId.Length > LocalShiftPrefix.Length)
            deps.Add(shiftId[LocalShiftPrefix.Length..]);
        // Ordinal de-duplication keeps a shift id that matches a create id from being listed
        // twice.
        return deps.Distinct(StringComparer.Ordinal).ToList();
    }
}
