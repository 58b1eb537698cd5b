using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>How far an automatic attempt got (drives the UI message + the resume point).</summary>
public enum PaymentAdjustStage
{
    FirstFailed = 1,      // no fiscal doc completed — nothing sent
    CorrectionFailed,     // a later fiscal doc failed — earlier docs stay recorded
    SendFailedBeforeSave, // no docs done, op not acknowledged — retry the save only
    SendFailedAfterSave,  // docs done, op not acknowledged — reuse same OpId
    Unconfirmed,          // op sent but not seen on re-read
    Done,                 // applied (confirmed on re-read)
}

/// <summary>State kept across attempts so a retry resumes after the fiscal docs already
/// done instead of recomputing them.</summary>
public sealed class PaymentAdjustAttempt(string opId, string orderId, AdjustVerdict ok,
    string reason, string countIn, bool terminalVoided, AdjustPair pair)
{
    public string OpId { get; } = opId;
    public string OrderId { get; } = orderId;
    public AdjustVerdict Verdict { get; } = ok;
    public string Reason { get; } = reason;
    public string CountIn { get; } = countIn;
    public bool TerminalVoided { get; } = terminalVoided;
    public AdjustPair Pair { get; } = pair;
    public List<JsonObject> DocsDone { get; } = new();
    public PaymentAdjustStage? Stage { get; set; }
    public string? Error { get; set; }
    public bool Definite { get; set; }
    public bool Droppable => DocsDone.Count == 0; // nothing fired
}

/// <summary>Payment amount adjustment, orchestrated around ports: fiscal corrections in order
/// (stop on first failure, completed docs stay recorded) → ONE verdict op append →
/// bounded confirm-by-reread.</summary>
public static class PosPaymentAdjustRun
{
    /// <summary>Read-backs after the op is sent (immediate + 5).</summary>
    public const int Rereads = 6;

    public static async Task<PaymentAdjustStage> RunAsync(
        PaymentAdjustAttempt a, PaymentAdjustPorts ports,
        Action<int>? progress = null, CancellationToken ct = default)
    {
        var now = ports.Now ?? (() => DateTimeOffset.UtcNow);
        a.Error = null;

        // Phase 1 — fiscal corrections, in order, resuming after the docs already done.
        var pair = a.Pair;
        // When the pair is not Ok, no fiscal docs are issued and the op is sent with whatever docs
        // are already recorded.
        if (pair is { Ok: true })
        {
            if (ports.Correction is null) return Finish(a, PaymentAdjustStage.FirstFailed, "no fiscal channel");
            // Starts at the count of docs already recorded, so a retry skips completed fiscal
            // docs; this relies on Pair.Docs keeping the same order between attempts.
            for (var i = a.DocsDone.Count; i < pair.Docs.Count; i++)
            {
                progress?.Invoke(i);
                var doc = pair.Docs[i];
                // Clones before adding confirm so the stored doc body stays unchanged for later
                // retries.
                var body = (JsonObject)doc.Body.DeepClone();
                body["confirm"] = true;
                AdjustCorrectionOutcome outcome;
                try { outcome = await ports.Correction(body, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { outcome = new AdjustCorrectionOutcome(false, null, ex.Message, false); }
                if (!outcome.Ok)
                {
                    a.Definite = outcome.Definite;
                    return Finish(a, a.DocsDone.Count == 0 ? PaymentAdjustStage.FirstFailed : PaymentAdjustStage.CorrectionFailed,
                        outcome.Error ?? "correction failed");
                }
                // Clears a Definite flag left by an earlier failed attempt once a doc succeeds.
                a.Definite = false;
                a.DocsDone.Add(PosPaymentAdjustFiscal.DocOf(doc.Kind, outcome.Data, now()));
            }
        }

        // Phase 2 — ONE verdict op for the whole adjustment (not one per doc).
        progress?.Invoke(2);
        var op = PosPaymentAdjust.BuildOp(a.OpId, a.Verdict, a.Reason, a.CountIn, a.TerminalVoided, a.DocsDone);
        bool ok;
        try { ok = await ports.Send(a.OrderId, op, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { a.Error = ex.Message; ok = false; }
        if (!ok) return Finish(a, a.DocsDone.Count > 0 ? PaymentAdjustStage.SendFailedAfterSave : PaymentAdjustStage.SendFailedBeforeSave, a.Error);

        // Phase 3 — confirm by re-read (bounded) before success.
        for (var i = 0; i < Rereads; i++)
        {
            // The first read is immediate unless a Delay port is injected; later waits grow by 800
            // ms, e.g. 1600, 2400 … 4800 ms, 16 s in all by default.
            if (i > 0 || ports.Delay is not null)
                await (ports.Delay ?? Task.Delay)(TimeSpan.FromMilliseconds(800 * (i + 1)), ct).ConfigureAwait(false);
            JsonObject? read = null;
            try { read = await ports.LoadOrder(a.OrderId, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { read = null; }
            if (PosPaymentAdjust.Applied(read, a.OpId)) return Finish(a, PaymentAdjustStage.Done, null);
        }
        return Finish(a, PaymentAdjustStage.Unconfirmed, null);
    }

    private static PaymentAdjustStage Finish(PaymentAdjustAttempt a, PaymentAdjustStage s, string? error)
    {
        a.Stage = s;
        // A null error keeps a message already set, such as the Send exception text.
        a.Error = error ?? a.Error;
        return s;
    }
}
