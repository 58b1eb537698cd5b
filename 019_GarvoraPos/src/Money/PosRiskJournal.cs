using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>Result of one record attempt: enough for the UI to pick its copy and for tests to assert the path taken.</summary>
/// <param name="EventId">The new event's id, for logs.</param>
/// <param name="State">Whether it reached the server or waits in the queue.</param>
public sealed record RiskRecordResult(string EventId, RiskRecordState State);

/// <summary>
/// Turns money actions into risk events. One method every money handler calls; the journal
/// decides how the event is stored.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>The event id and the body are built once from a single UTC instant; the direct POST,
/// the queue entry and the blob write all carry that exact body, so a resend is the same
/// event, never a second row.</item>
/// <item>Stored returns Stored, Rejected returns null, and every other outcome falls back to
/// the queue, or to the direct blob write when there is no queue.</item>
/// </list></remarks>
public sealed class PosRiskJournal
{
    readonly TimeProvider _time;
    readonly Func<string> _idGen;
    readonly Func<CancellationToken, Task<string>> _ownerId;
    readonly Func<string, string, CancellationToken, Task>? _upload;
    readonly Func<JsonObject, CancellationToken, Task<RiskPostOutcome>>? _post;
    readonly Action<System.Exception, string>? _onError;
    readonly PosRiskQueue? _queue;
    /// <summary>
    /// Lets only one drain pass run at a time, so two passes never send the same entry
    /// concurrently.
    /// </summary>
    readonly SemaphoreSlim _drainGate = new(1, 1);

    /// <summary>Wire the account read, the send and the offline fallbacks.</summary>
    /// <param name="ownerId">Current account id; blank means nothing is recorded or drained.</param>
    /// <param name="upload">Direct blob write (key, JSON text), used when there is no queue.</param>
    /// <param name="post">Sends one event; null means every event takes the offline path.</param>
    /// <param name="time">Injectable clock for deterministic tests.</param>
    /// <param name="idGen">Id source; default a fresh GUID.</param>
    /// <param name="onError">Non-fatal sink; the recorder never lets an exception reach a money action.</param>
    /// <param name="queue">The offline spool; null means no queueing.</param>
    public PosRiskJournal(
        Func<CancellationToken, Task<string>> ownerId,
        Func<string, string, CancellationToken, Task> upload,
        Func<JsonObject, CancellationToken, Task<RiskPostOutcome>>? post = null,
        TimeProvider? time = null,
        Func<string>? idGen = null,
        Action<System.Exception, string>? onError = null,
        PosRiskQueue? queue = null)
    {
        this._ownerId = ownerId;
        this._upload = upload;
        this._post = post;
        this._onError = onError;
        this._queue = queue;
        _time = time ?? TimeProvider.System;
        _idGen = idGen ?? PosRiskEvents.NewEventId;
    }

    /// <summary>The offline spool this journal writes undelivered events into; null when there is none.</summary>
    public PosRiskQueue? Queue => this._queue;

    /// <summary>
    /// Record one event: id and clock bound here, once; one direct attempt; an undelivered
    /// event is queued with the exact body. Null when there is no account, no location, a
    /// definitive rejection, nowhere to write, or the unexpected happened (onError logs it).
    /// </summary>
    public async Task<RiskRecordResult?> RecordAsync(RiskEventInput input, CancellationToken ct = default)
    {
        try
        {
            // Without a location no blob key can be formed, and this check avoids the account
            // read.
            if (string.IsNullOrWhiteSpace(input.LocationId))
                return null;
            var owner = await _ownerId(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(owner))
                return null;
            // The id and the instant are taken once, and the direct send, the queue entry and the
            // blob key all reuse them.
            var eventId = _idGen();
            var at = PosRiskEvents.IsoInstant(_time.GetUtcNow());
            var ev = PosRiskEvents.Build(input, eventId, at);
            // With no send configured, the event goes straight down the offline path.
            var outcome = _post is { } p ? await p(ev, ct).ConfigureAwait(false) : RiskPostOutcome.Unavailable;
            switch (outcome)
            {
                case RiskPostOutcome.Stored:
                    return new RiskRecordResult(eventId, RiskRecordState.Stored);
                case RiskPostOutcome.Rejected:
                    // A rejection is not queued, because replaying the same body would be refused
                    // again.
                    return null;
                default:
                    if (_queue is { } q)
                    {
                        // The queue stores this exact body, so a later resend carries the same
                        // eventId.
                        q.Enqueue(owner, ev);
                        return new RiskRecordResult(eventId, RiskRecordState.Queued);
                    }
                    if (_upload is null)
                    {
                        _onError?.Invoke(new InvalidOperationException("no connection, no queue"),
                            "pos risk event " + input.Type + " not recorded (non-fatal)");
                        return null;
                    }
                    // The key reuses the same instant, so the blob's month folder matches the
                    // event's "at".
                    await _upload(PosRiskEvents.Key(owner, input.LocationId, at, eventId),
                        ev.ToJsonString(), ct).ConfigureAwait(false);
                    return new RiskRecordResult(eventId, RiskRecordState.Stored);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation propagates. Everything else, including other
            // cancellations, goes to onError and yields null, so a money action never fails here.
            throw;
        }
        catch (System.Exception e)
        {
            _onError?.Invoke(e, "pos risk event " + input.Type + " not recorded (non-fatal)");
            return null;
        }
    }

    /// <summary>
    /// Spend the offline queue of the current account oldest first, re-sending each body
    /// unchanged. Stored spends the entry; a rejection moves it to rejected/ and is reported,
    /// never retried (see <see cref="PosRiskEvents.OutcomeOf"/>); anything else stops the run
    /// and keeps the rest. Passes are serialised by a gate; without a queue or a send it does
    /// nothing.
    /// </summary>
    /// <param name="attemptTimeout">Per-send cap so one stalled request cannot wedge the whole drain.</param>
    public async Task<RiskDrainReport> DrainAsync(CancellationToken ct = default, TimeSpan? attemptTimeout = null)
    {
        // Without a queue or a send there is nothing to drain.
        if (_queue is null || _post is null)
            return RiskDrainReport.Empty;
        var owner = await _ownerId(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(owner))
            return RiskDrainReport.Empty;
        // The wait sits outside the try, so a cancelled wait never releases a gate it did not
        // take.
        await _drainGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This is a snapshot taken once. Entries queued during the pass wait for the next one.
            var pending = _queue.Pending(owner);
            int sent = 0, rejected = 0, i = 0;
            while (i < pending.Count)
            {
                var e = pending[i];
                RiskPostOutcome outcome;
                // A fresh linked source per attempt means a timeout cancels only this send, never
                // the caller's token.
                using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    if (attemptTimeout is { } t)
                        attempt.CancelAfter(t);
                    try
                    {
                        outcome = await _post(e.Event, attempt.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Only a timeout lands here; it stops the run like an unreachable server.
                        outcome = RiskPostOutcome.Unavailable;
                    }
                }
                switch (outcome)
                {
                    case RiskPostOutcome.Stored:
                        // A crash after the send but before this removal leaves the entry to be
                        // sent again under the same eventId.
                        _queue.Remove(e.EventId);
                        sent++;
                        break;
                    case RiskPostOutcome.Rejected:
                        // Moving the entry out keeps one refused event from blocking the entries
                        // after it on every later pass.
                        _queue.Reject(e.EventId);
                        rejected++;
                        _onError?.Invoke(new InvalidOperationException("pos-audit rejected"),
                            $"pos risk event {e.Event["type"]} {e.EventId} rejected by server — kept in rejected/ (non-fatal)");
                        break;
                    default:
                        // The current entry counts as remaining. With 5 pending and the third
                        // failing (i = 2), 3 are reported left.
                        return new RiskDrainReport(sent, rejected, pending.Count - i, true);
                }
                i++;
            }
            return new RiskDrainReport(sent, rejected, 0, false);
        }
        finally
        {
            _drainGate.Release();
        }
    }
}
