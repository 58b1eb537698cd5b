namespace Garvora.Pos.Service.PrintQueue;

/// <summary>
/// The queue of failed print jobs. Rows older than a day or beyond <see cref="Keep"/> are dropped.
/// </summary>
public sealed class PrintFailureLog(TimeProvider? time = null)
{
    /// <summary>How many un-dismissed failures are kept (at more the oldest row is dropped).</summary>
    public const int Keep = 30;

    /// <summary>How long a failure waits for a decision.</summary>
    static readonly TimeSpan Ttl = TimeSpan.FromHours(24);

    /// <summary>The job's kind by its opId prefix.</summary>
    public static PrintPaperKind KindOf(string opId) =>
        opId.StartsWith("pre_", StringComparison.Ordinal) ? PrintPaperKind.Precheck
        : opId.StartsWith("slip_", StringComparison.Ordinal) ? PrintPaperKind.ShiftSlip
        : opId.StartsWith("rcopy_", StringComparison.Ordinal) ? PrintPaperKind.ReceiptCopy
        : opId.StartsWith("poswo_", StringComparison.Ordinal) ? PrintPaperKind.Writeoff
        : PrintPaperKind.Other;

    /// <summary>Only a document with lines can be re-printed.</summary>
    public static bool Repeatable(Garvora.Orders.Bill.PrintDocument doc) => doc.Lines.Count > 0;

    /// <summary>
    /// Guards _items; every read and write of the list takes this lock.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Kept in insertion order. An updated row keeps its place, so the front of the list holds the
    /// rows first added, not the ones with the oldest At.
    /// </summary>
    readonly List<PrintFailure> _items = new();

    /// <summary>
    /// With no provider passed in, the system clock is used. A test can pass its own TimeProvider
    /// to move the day-long expiry.
    /// </summary>
    DateTimeOffset Now => (time ?? TimeProvider.System).GetUtcNow();

    /// <summary>Raised after the queue changed, on the caller's thread.</summary>
    public event Action? Changed;

    /// <summary>A snapshot of the failure queue — newest first, pruned.</summary>
    public IReadOnlyList<PrintFailure> Items
    {
        // Reading prunes, so expired rows leave here too, but Changed is not raised for them.
        get
        {
            lock (_gate) {
                Prune();
                // Returns a copy, so callers can enumerate it outside the lock while Note or
                // Dismiss change the list.
                return [.. _items.OrderByDescending(f => f.At)];
            }
        }
    }

    /// <summary>
    /// Goes through Items, so it prunes and counts only live rows.
    /// </summary>
    public int Count => Items.Count;

    /// <summary>
    /// Records a print outcome: a failed outcome for a repeatable document adds or updates the job's row; any other outcome
    /// removes the job's row, if there is one.
    /// </summary>
    public void Note(string locationId, Garvora.Orders.Bill.PrintDocument document, string opId, string intent,
                     Garvora.Orders.Bill.PrecheckOutcome outcome, Garvora.Orders.Bill.PrecheckRoute? route = null)
    {
        // A failure on a document with no lines is not kept. It takes the else branch and clears
        // any row the job already had.
        bool failed = outcome is Garvora.Orders.Bill.PrecheckOutcome.Failed && Repeatable(document);
        lock (_gate) {
            int i = _items.FindIndex(f => f.OpId == opId);
            if (failed && outcome is Garvora.Orders.Bill.PrecheckOutcome.Failed f) {
                // Counts failures per opId: a job failing for the third time gets 3.
                int attempts = i >= 0 ? _items[i].Attempts + 1 : 1;
                // At is reset on every failure, so a job that keeps failing restarts its day-long
                // expiry each time.
                var item = new PrintFailure(opId, locationId, document, intent, f.Reason, f.RetrySafe, Now, attempts, route);
                if (i >= 0) _items[i] = item; else _items.Add(item);
                // Pruning runs only when a row was added or updated. A removal cannot push the
                // list over Keep.
                Prune();
            } else if (i >= 0) _items.RemoveAt(i);
            else return;
        }
        // Raised outside the lock, so handlers don't run while it is held. When nothing changed,
        // the early return skips it.
        Changed?.Invoke();
    }

    /// <summary>Dismiss by the operator or after a successful re-print from the queue. <see langword="true"/> if there was a row.</summary>
    public bool Dismiss(string opId)
    {
        bool removed;
        lock (_gate) removed = _items.RemoveAll(f => f.OpId == opId) > 0;
        if (removed) Changed?.Invoke();
        return removed;
    }

    /// <summary>The row with this opId.</summary>
    public PrintFailure? Find(string opId)
    {
        // Does not prune, so it can still return an expired row that no read has dropped yet.
        lock (_gate) return _items.FirstOrDefault(f => f.OpId == opId);
    }

    void Prune()
    {
        var cutoff = Now - Ttl;
        // The age limit is applied first, then the size cap. For example, 35 live rows lose the
        // first 5 in list order.
        _items.RemoveAll(f => f.At < cutoff);
        if (_items.Count > Keep) _items.RemoveRange(0, _items.Count - Keep);
    }
}

/// <summary>The paper lane of a failed job, by its opId prefix (<see cref="PrintFailureLog.KindOf"/>).</summary>
public enum PrintPaperKind { Precheck, ShiftSlip, ReceiptCopy, Writeoff, Other }
