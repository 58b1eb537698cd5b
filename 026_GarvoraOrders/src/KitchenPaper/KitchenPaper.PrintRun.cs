/*
 * Decides whether and how one order's pending kitchen batch gets printed for a station, and
 * records the result in a local ledger. KitchenPrintRun yields one step at a time and takes each
 * input outcome through an On... method. KitchenPrintFlow performs those steps through
 * IKitchenPrintIo. With a screen id, the run submits a claim on the shared print state and polls
 * it back. It then prints under the claim, retries after a lost round, skips, or falls back to
 * printing without a confirmed claim. Without a screen id, it prints the locally pending batch
 * directly.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// The closed set of steps RunAsync switches on; a new subtype needs a matching case there, or the
/// default branch throws.
/// </summary>
public abstract record KitchenPrintStep
{
    public sealed record Submit(KitchenPrintClaimOp Op) : KitchenPrintStep;

    public sealed record Poll(int DelayMs) : KitchenPrintStep;

    /// <summary>
    /// NoArbiter is false only when a read-back confirmed the claim as "mine"; every fallback print
    /// sets it true.
    /// </summary>
    public sealed record Print(KitchenDocument Doc, string OpId, KitchenPrintTarget Target, KitchenPendingBatch Batch, bool NoArbiter) : KitchenPrintStep;

    public sealed record Done(string Outcome) : KitchenPrintStep;
}

public sealed class KitchenPrintRun
{
    /// <summary>
    /// Counts decided rounds that were not "mine": after the third such round, the run skips
    /// instead of claiming again.
    /// </summary>
    public const int MaxRounds = 3;

    private readonly string _orderId;
    private readonly string _stationId;
    private readonly IReadOnlyList<KitchenTicketLine> _lines;
    private readonly KitchenTicketData _ticket;
    private readonly KitchenPrintTarget _target;
    private readonly KitchenPrintLedger _ledger;
    private readonly string? _screenId;
    private readonly string? _explicitOpId;
    private readonly IReadOnlyList<int> _pollMs;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<KitchenTicketData, KitchenDocument> _build;

    /// <summary>
    /// The latest shared print state; it starts from the constructor argument and is replaced by a
    /// read-back only once that read-back gives a decided verdict.
    /// </summary>
    private JsonNode? _prints;
    private int _round;
    private int _poll;
    private KitchenPrintClaimOp? _op;
    private KitchenPendingBatch? _batch;
    private string _verdict = "unknown";

    /// <summary>
    /// Four polls, 7000 ms of delay in total, before the run gives up waiting for a verdict and
    /// prints without a confirmed claim.
    /// </summary>
    public static readonly IReadOnlyList<int> DefaultPollMs = [800, 1200, 2000, 3000];

    public KitchenPrintRun(
        string orderId,
        string stationId,
        IReadOnlyList<KitchenTicketLine> lines,
        KitchenTicketData ticket,
        KitchenPrintLedger ledger,
        KitchenPrintTarget? target = null,
        string? screenId = null,
        JsonNode? kitchenPrints = null,
        string? opId = null,
        IReadOnlyList<int>? pollMs = null,
        Func<DateTimeOffset>? now = null,
        Func<KitchenTicketData, KitchenDocument>? build = null)
    {
        _orderId = orderId;
        // A null station becomes "", so later key and op id derivations always get a string.
        _stationId = stationId ?? "";
        _lines = lines;
        _ticket = ticket;
        _ledger = ledger;
        _target = target ?? new KitchenPrintTarget("kitchen_printer");
        _screenId = screenId;
        _prints = kitchenPrints;
        // An empty op id counts as absent, so the id derived from order, batch and station is used
        // instead.
        _explicitOpId = string.IsNullOrEmpty(opId) ? null : opId;
        _pollMs = pollMs ?? DefaultPollMs;
        _now = now ?? KitchenClock.Now;
        _build = build ?? KitchenTicket.Build;
    }

    private long NowMs => _now().ToUnixTimeMilliseconds();

    public JsonNode? KitchenPrints => _prints;

    /// <summary>
    /// Remembers the batch so OnPrinted can mark it. It builds the document from the ticket with
    /// the batch's lines, voids and number swapped in.
    /// </summary>
    private KitchenPrintStep PrintStep(KitchenPendingBatch b, bool noArbiter)
    {
        _batch = b;
        var doc = _build(_ticket with { Lines = b.Lines, Voids = b.Voids, BatchNo = b.BatchNo });
        var opId = _explicitOpId ?? KitchenLedger.OpId(_orderId, b.BatchId, _stationId);
        return new KitchenPrintStep.Print(doc, opId, _target, b, noArbiter);
    }

    /// <summary>
    /// Brings the local ledger in line with the current shared state before reporting "skipped".
    /// </summary>
    private KitchenPrintStep Skip()
    {
        KitchenLedger.AdoptCanon(_ledger, _orderId, _stationId, _prints, NowMs);
        return new KitchenPrintStep.Done("skipped");
    }

    public KitchenPrintStep Start()
    {
        // With no screen to claim from, pending work is judged against the local ledger alone and
        // printed without a claim.
        if (_screenId is null)
        {
            var pending = KitchenLedger.Pending(_orderId, _stationId, _lines, _ledger);
            return pending is null ? new KitchenPrintStep.Done("skipped") : PrintStep(pending, noArbiter: true);
        }
        _round = 0;
        return Round();
    }

    private KitchenPrintStep Round()
    {
        // Pending work is computed against a view that combines the shared state and the local
        // ledger at the current time; nothing pending means skip.
        var eff = KitchenLedger.Effective(_orderId, _stationId, _prints, _ledger, NowMs);
        var b = KitchenLedger.Pending(_orderId, _stationId, _lines, eff);
        if (b is null) return Skip();
        _batch = b;
        var opId = _explicitOpId ?? KitchenLedger.OpId(_orderId, b.BatchId, _stationId);
        // The claim is made against the station's current canonical N, or 0 when the shared state
        // has no entry for it.
        var baseN = KitchenLedger.CanonEntry(_prints, _stationId)?.N ?? 0d;
        var pre = KitchenLedger.ClaimVerdict(_prints, _stationId, opId, baseN, _screenId);
        // If the shared state already shows a decided verdict for this op id, no new claim is
        // submitted.
        if (pre is "mine" or "theirs") return Skip();
        _op = new KitchenPrintClaimOp(
            KitchenLedger.StationKey(_stationId),
            opId,
            baseN,
            _screenId,
            _now().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            KitchenLedger.ClaimLinesOf(b.Next));
        return new KitchenPrintStep.Submit(_op);
    }

    public KitchenPrintStep OnSubmitted(bool sent)
    {
        // A claim that could not be sent falls straight back to printing without a confirmed
        // claim.
        if (!sent) return PrintStep(_batch!, noArbiter: true);
        _poll = 0;
        _verdict = "unknown";
        return NextPoll();
    }

    /// <summary>
    /// Each call uses the next delay; once all are used, for example on the fifth call with the
    /// defaults, it prints without a confirmed claim.
    /// </summary>
    private KitchenPrintStep NextPoll() =>
        _poll < _pollMs.Count ? new KitchenPrintStep.Poll(_pollMs[_poll++]) : PrintStep(_batch!, noArbiter: true);

    public KitchenPrintStep OnReadBack(JsonNode? fresh)
    {
        // A missing read-back, including one whose read threw in RunAsync, spends one poll delay.
        if (fresh is null) return NextPoll();
        _verdict = KitchenLedger.ClaimVerdict(fresh, _stationId, _op!.OpId, _op.Base, _screenId);
        if (_verdict == "unknown") return NextPoll();
        _prints = fresh;
        if (_verdict == "mine") return PrintStep(_batch!, noArbiter: false);
        // Any decided verdict other than "mine" starts a new round against the fresher state.
        // Rounds 0, 1 and 2 are allowed, and the next decided loss skips.
        _round++;
        return _round >= MaxRounds ? Skip() : Round();
    }

    public KitchenPrintStep OnPrinted(string outcome)
    {
        // A "failed" print leaves the ledger unchanged, so the same lines stay pending for a later
        // run.
        if (outcome != "failed" && _batch is not null)
            KitchenLedger.MarkPrinted(_ledger, _orderId, _stationId, _batch.Next, _batch.BatchNo, NowMs);
        return new KitchenPrintStep.Done(outcome);
    }
}

public static class KitchenPrintFlow
{
    /// <summary>
    /// Exceptions other than cancellation become sent=false, a null read-back or "failed", so I/O
    /// errors take the run's fallback paths; cancellation propagates out of the loop.
    /// </summary>
    public static async Task<string> RunAsync(KitchenPrintRun run, IKitchenPrintIo io, CancellationToken ct = default)
    {
        var step = run.Start();
        while (true)
        {
            switch (step)
            {
                case KitchenPrintStep.Done done:
                    return done.Outcome;
                case KitchenPrintStep.Submit submit:
                    bool sent;
                    try { sent = await io.SubmitAsync(submit.Op, ct).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { sent = false; }
                    step = run.OnSubmitted(sent);
                    break;
                case KitchenPrintStep.Poll poll:
                    // The delay always comes before the read, giving the claim time to appear in
                    // the shared state.
                    await io.DelayAsync(poll.DelayMs, ct).ConfigureAwait(false);
                    JsonNode? fresh;
                    try { fresh = await io.ReadBackAsync(ct).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { fresh = null; }
                    step = run.OnReadBack(fresh);
                    break;
                case KitchenPrintStep.Print print:
                    string outcome;
                    try { outcome = await io.PrintAsync(print.Doc, print.OpId, print.Target, ct).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { outcome = "failed"; }
                    step = run.OnPrinted(outcome);
                    break;
                default:
                    // Reached only by a step subtype with no case above.
                    throw new InvalidOperationException($"незнакомый шаг {step}");
            }
        }
    }
}
