namespace Garvora.Sync;

using Garvora.Core.Models;
using Garvora.Core.Signal;

/// <summary>
/// Routes a signal through the command journal and awaits the operation's terminal outcome:
/// journal → <see cref="CommandAwait"/> → the result.
/// </summary>
public sealed class JournaledSignals : ISignalCommandSink
{
    // The driven POS sale's local shift reference prefix: a shift opened locally must
    // commit before the payment routes.
    private const string LocalShiftPrefix = "local-";

    private readonly Func<SyncEngine?> _engine;
    private readonly long _timeoutMs;

    // The identity source is injectable (default <see cref="SignalFile.SignalId(TimeProvider?)"/>)
    // so a test can make identical re-routes deterministic.
    private readonly Func<string> _signalId;

    public JournaledSignals(Func<SyncEngine?> engine, long timeoutMs = 6000, Func<string>? signalId = null)
    {
        _engine = engine;
        _timeoutMs = timeoutMs;
        _signalId = signalId ?? (() => SignalFile.SignalId());
    }

    /// <summary>
    /// After an order command carrying a <c>posPayment</c> payload is journaled and its awaited
    /// result is successful (applied or pending), the order id and the command's payload are
    /// forwarded here for receipt work. The forward is best-effort — a throwing handler never
    /// fails an already-journaled payment.
    /// </summary>
    public Action<string, System.Text.Json.Nodes.JsonObject>? OnPayment { get; set; }

    /// <summary>
    /// Observes this sink's own journaled signal commands. Invoked after a command is accepted
    /// into the journal and before its outcome is awaited; a throwing handler is best-effort.
    /// </summary>
    public Action<SignalCommand>? OnJournaled { get; set; }

    /// <summary>Delimits the in-process signal caller (see <see cref="HereObserver"/>).</summary>
    public static IDisposable ObserveJournaledHere(Action<SignalCommand> onJournaled)
    {
        // The outer observer is captured so disposing a nested scope restores it rather than
        // clearing it. AsyncLocal confines the value to this async flow.
        var prev = HereObserver.Value;
        HereObserver.Value = onJournaled;
        return new HereScope(prev);
    }

    /// <summary>
    /// Fires the in-process journaled observer — the SAME invocation this sink's own
    /// submission performs after a command is journaled. Exposed for compositions whose
    /// signal sinks journal through sub-sinks they cannot subscribe to.
    /// Null observer no-ops; a throwing observer is best-effort.
    /// </summary>
    public static void JournaledHere(SignalCommand command)
    {
        var observer = HereObserver.Value;
        if (observer is null) return;
        try { observer(command); } catch (Exception) { /* best-effort observer */ }
    }

    public async Task<SignalResult> SubmitAsync(
        SignalCommand command,
        CancellationToken ct = default)
    {
        var engine = _engine();
        // With no engine, nothing is journaled and no observer runs. The caller sees the same code
        // as a journal write failure.
        if (engine is null)
            return new SignalResult(false, "failed", null, "journal_write_failed", null);

        // Decide + journal under the journal lock: build the routed command and evaluate the
        // dependency read and the durable write as ONE serialized step. The await runs AFTER
        // the lock releases.
        var accepted = await engine.Journal.AcceptSerialAsync(() => AcceptAsync(command, engine)).ConfigureAwait(false);

        // A refused command was never journaled, so neither observer runs and OnPayment is never
        // reached.
        if (accepted.Refused is { } refused) return Result(refused);

        // The command is journaled: notify the subscribed and the in-process observers
        // before awaiting its outcome.
        var onJournaled = OnJournaled;
        if (onJournaled is not null)
        {
            // The sink's own subscriber runs before the in-process observer. A throw from either
            // is swallowed.
            try { onJournaled(command); } catch (Exception) { /* best-effort */ }
        }
        JournaledHere(command);
        // OperationId is set whenever Refused is null, because AcceptAsync returns exactly one of
        // the two.
        var result = Result(await CommandAwait.AwaitOutcomeAsync(
            engine, accepted.OperationId!, _timeoutMs, ct: ct).ConfigureAwait(false));

        // A successful order command carrying a posPayment payload forwards the command's
        // payload for receipt work. Best-effort after settlement.
        if (result.Success && OnPayment is not null
            && command.Target is SignalTarget.Order { OrderId: var orderId }
            && command.Payload["posPayment"] is System.Text.Json.Nodes.JsonObject)
        {
            // The command's own payload is forwarded, not anything from the result.
            try { OnPayment(orderId, command.Payload); } catch (Exception) { /* best-effort */ }
        }

        return result;
    }

    private async Task<Accepted> AcceptAsync(SignalCommand command, SyncEngine engine)
    {
        CommandRequest request;
        try
        {
            // The dependency read runs WITHIN the lock, so one decision sees one
            // serialized picture of the journal.
            var deps = await OpenCreateDepsAsync(command, engine.Journal).ConfigureAwait(false);
            request = SignalRoutes.Request(command, deps, _signalId);
        }
        catch (JournalWriteException ex)
        {
            // A dependency READ failure is the journal-write-failure result class: it
            // surfaces on the awaiting signal path as a typed outcome.
            return new Accepted(null, new AwaitOutcome.WriteFailed(ex.Message));
        }
        catch (Exception ex)
        {
            // Any other routing failure, such as a throw from SignalRoutes.Request, becomes
            // Invalid with the exception message as its code.
            return new Accepted(null, new AwaitOutcome.Invalid(ex.Message));
        }

        // Submit — the command's own durable intent — while still holding the lock
        // the dependency read ran under, then request a pass for the new record.
        try
        {
            var record = await engine.Journal.SubmitAsync(request).ConfigureAwait(false);
            // A pass is requested only after the write succeeded. A throwing submit skips it.
            engine.Journal.RequestPass();
            return new Accepted(record.OperationId, null);
        }
        catch (FinancialUncertainException)
        {
            // An uncertain payment is refused with no operation id.
            return new Accepted(null, new AwaitOutcome.PaymentUncertain());
        }
        catch (JournalWriteException ex)
        {
            return new Accepted(null, new AwaitOutcome.WriteFailed(ex.Message));
        }
        catch (Exception ex)
        {
            return new Accepted(null, new AwaitOutcome.Invalid(ex.Message));
        }
    }

    // Maps every AwaitOutcome variant to a SignalResult; Applied/Pending/Rejected/Quarantined
    // keep their operation_id.
    public static SignalResult Result(AwaitOutcome outcome) => outcome switch
    {
        AwaitOutcome.Applied applied => new SignalResult(true, "success", null, null, applied.OperationId),
        AwaitOutcome.Pending pending => new SignalResult(true, "pending", null, null, pending.OperationId),
        AwaitOutcome.Rejected rejected => new SignalResult(
            false, "failed", null, rejected.Code, rejected.OperationId),
        AwaitOutcome.Quarantined quarantined => new SignalResult(
            false, "failed", null, quarantined.Reason ?? "quarantined", quarantined.OperationId),
        AwaitOutcome.PaymentUncertain => new SignalResult(
            false, "failed", null, "payment_uncertain", null),
        AwaitOutcome.WriteFailed => new SignalResult(
            false, "failed", null, "journal_write_failed", null),
        AwaitOutcome.Invalid invalid => new SignalResult(false, "failed", null, invalid.Message, null),
        _ => new SignalResult(false, "failed", null, "unknown", null),
    };

    // For an order command other than a create: the order's prior order.create records that
    // are neither rejected nor quarantined — plus, for a payload whose posPayment references a
    // local shift, that shift's operation.
    private static async Task<IReadOnlyList<string>> OpenCreateDepsAsync(
        SignalCommand command, CommandJournal journal)
    {
        // Only order targets get dependencies. A non-order command gets none, even if its payload
        // carries posPayment.
        if (command.Target is not SignalTarget.Order order)
            return Array.Empty<string>();

        var deps = new List<string>();
        // A create has no earlier create to wait for, but it can still take a shift dependency
        // below.
        if (order.Action is not "create")
        {
            var entity = SignalRoutes.OrderEntity(order.OrderId);
            // A journal read failure (other than cancellation) is raised as a
            // JournalWriteException, which the signal path maps to WriteFailed.
            IReadOnlyList<CommandRecord> existing;
            try
            {
                existing = await journal.EntityRecordsAsync(entity).ConfigureAwait(false);
            }
            catch (JournalWriteException)
            {
                // An exception already of this type is rethrown as is rather than wrapped a second
                // time.
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not rewrapped here. Any other read failure becomes the
                // write-failure class.
                throw new JournalWriteException($"command journal read failed: {ex.Message}", ex);
            }
            // Rejected and quarantined creates are left out, so only creates that have applied or
            // may still apply become dependencies.
            deps.AddRange(existing
                .Where(r => r.Type == "order.create"
                            && r.State is not CommandState.Rejected
                            && !r.IsQuarantined)
                .Select(r => r.OperationId));
        }

        // The driven POS sale's OWN shift dependency — present only when the shift
        // reference carries the local- prefix (remote shifts add nothing).
        if (command.Payload["posPayment"] is System.Text.Json.Nodes.JsonObject posPayment
            && posPayment["shiftId"] is System.Text.Json.Nodes.JsonValue shiftVal
            && shiftVal.TryGetValue<string>(out var shiftRef)
            && shiftRef.StartsWith(LocalShiftPrefix, StringComparison.Ordinal)
            && shiftRef.Length > LocalShiftPrefix.Length)
        {
            // The dependency is the shift reference with the prefix removed: "local-abc" depends
            // on operation "abc". The length check means a bare "local-" adds nothing.
            deps.Add(shiftRef[LocalShiftPrefix.Length..]);
        }
        // Duplicate ids collapse to one, compared ordinally, whether they come from repeated
        // create records or from a shift id that equals a create's operation id.
        return deps.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The in-process journaled observer, set for the duration of a scoped call by
    /// <see cref="ObserveJournaledHere"/> and restored on Dispose.
    /// </summary>
    private static readonly AsyncLocal<Action<SignalCommand>?> HereObserver = new();
    private sealed class HereScope(Action<SignalCommand>? prev) : IDisposable
    {
        public void Dispose() => HereObserver.Value = prev;
    }
    /// <summary>
    /// Exactly one member is set: an operation id when journaled, or the outcome that refused it.
    /// </summary>
    private readonly record struct Accepted(string? OperationId, AwaitOutcome? Refused);
}
