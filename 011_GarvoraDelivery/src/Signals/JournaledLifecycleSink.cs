using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Delivery.Lifecycle;
using Garvora.Sync;

namespace Garvora.Delivery.Signals;

/// <summary>
/// Routes a courier lifecycle transition through the durable journaled surface - enqueue one CommandRequest
/// and AWAIT its terminal status (CommandAwait). The SyncEngine owns send/retry/dedupe/recovery.
///
/// The handoff AWAITS because its caller is a button: the courier screen stays busy until the transition
/// is durable or not. Default timeout 6 s: a timeout means "no durable verdict within the handoff's
/// patience", not "the courier failed".
/// </summary>
public sealed class JournaledLifecycleSink : ICourierLifecycleSink
{
    private readonly Func<SyncEngine?> _engine;
    private readonly long _timeoutMs;
    private readonly Func<string>? _signalId;

    public JournaledLifecycleSink(Func<SyncEngine?> engine, long timeoutMs = 6000, Func<string>? signalId = null)
    {
        _engine = engine;
        _timeoutMs = timeoutMs;
        _signalId = signalId;
    }

    public async Task<SignalResult> SubmitAsync(
        string domainFolder, string orderId,
        CourierLifecycle.Command cmd, string? locationId,
        CancellationToken ct = default)
    {
        // The request is built before the engine check, so a malformed command surfaces even when
        // no engine is present.
        var request = CourierSignals.LifecycleRequest(domainFolder, orderId, cmd, locationId, _signalId);
        // Resolved per call, so an engine that appears or goes away later is picked up without
        // rebuilding the sink.
        var engine = _engine();
        if (engine is null)
        {
            // Fail-closed when no engine is available.
            return new SignalResult(false, "failed", null, "journal_write_failed", null);
        }

        // The await is bounded by the timeout; a timeout yields whatever result CommandAwait
        // reports for it, not a courier failure.
        return JournaledSignals.Result(
            await CommandAwait.SubmitAndAwaitAsync(engine, request, _timeoutMs, null, ct).ConfigureAwait(false));
    }
}
