/*
 * Shows two lists: the print jobs the bridge holds, read from the till's PrintJobs value, and the
 * slips this till failed to print. The page redraws when the job list changes or when the failure
 * list raises Changed, and it starts a refresh of the jobs when it opens. Cancelling a job or
 * retrying a slip writes a note at the top of the page. A cancel then refreshes the bridge list,
 * while a retry only redraws.
 */
using System.Windows;
using Garvora.Orders.Bill;
using Garvora.Pos.Service.PrintQueue;

namespace Garvora.App.Pos;

/// <summary>
/// The print queue (<see cref="PrintQueueTexts"/>): the jobs the bridge holds for a printer (<see cref="BridgeJobsClient"/>,
/// refreshed into <see cref="PosMode.PrintJobs"/>), a stuck one cancelled; and the slips this till could not print
/// (<see cref="PosMode.PrintFailures"/>), each retried through the till's <see cref="TrackedSlipPrinter"/> or removed.
/// </summary>
internal sealed class PosPrintQueuePage : PosPage
{
    private readonly PrintQueueTexts _t;
    private string? _note;

    public PosPrintQueuePage(PosMode till) : base(till)
    {
        _t = PrintQueueTexts.ForLocale(till.Locale);
        Listen(till.PrintJobs);
        // Changed may fire off the UI thread, hence BeginInvoke. The handler is removed on stop,
        // so a closed page is not kept redrawing.
        Action changed = () => Dispatcher.BeginInvoke(Draw);
        till.PrintFailures.Changed += changed;
        OnStop(() => till.PrintFailures.Changed -= changed);
        Draw();
        // The refresh is not awaited, and Run flashes the message of any exception it throws.
        _ = Run(Till.RefreshPrintJobsAsync);
    }

    private async Task Run(Func<Task> job)
    {
        try { await job(); }
        catch (Exception ex) { Till.Ports.Flash(ex.Message); }
    }

    protected override UIElement Render()
    {
        // One timestamp serves every job in a render, so the waited minutes and the stuck flag
        // agree.
        var now = DateTimeOffset.UtcNow;
        var page = PosViews.Column(PosViews.Text(_t.Title));
        if (_note is { } note) page.Children.Add(PosViews.Text(note));

        page.Children.Add(PosViews.Text(_t.BridgeSection));
        var read = Till.PrintJobs.Value;
        // An unreachable bridge comes first, then one that is too old, then an empty queue; only
        // otherwise are the jobs listed.
        if (!read.Reachable) page.Children.Add(PosViews.Text(_t.NoBridge));
        else if (read.Unsupported) page.Children.Add(PosViews.Text(_t.OldBridge));
        else if (read.Jobs.Count == 0) page.Children.Add(PosViews.Text(_t.Empty));
        else
        {
            page.Children.Add(PosViews.Text(PrintQueueTexts.Fill(_t.Hint, "n", BridgePrintJobs.StuckMinutes.ToString())));
            // Each row is labelled by the job's role, else its device id, else its op id. Cancel
            // is enabled only for a job that counts as stuck at this moment.
            foreach (var job in read.Jobs)
                page.Children.Add(PosViews.Row([
                    PosViews.Text($"{job.Role ?? job.DeviceId ?? job.OpId} · "
                        + PrintQueueTexts.Fill(_t.Waiting, "n", BridgePrintJobs.WaitedMinutes(job, now).ToString()) + " · "
                        + PrintQueueTexts.Fill(_t.Attempts, "n", job.Attempts.ToString()) + (job.LastErr is { } err ? " · " + err : "")),
                    PosViews.Button(_t.CancelJob, () => CancelAsync(job.OpId), Till, BridgePrintJobs.IsStuck(job, now)),
                ]));
        }

        page.Children.Add(PosViews.Text(_t.FailedSection));
        var failed = Till.PrintFailures.Items;
        // A slip whose retry is not marked as retry-safe is flagged as maybe already printed.
        page.Children.Add(PosViews.Text(failed.Count == 0 ? _t.FailedEmpty : _t.FailedHint));
        foreach (var f in failed)
            page.Children.Add(PosViews.Row([
                PosViews.Text($"{Kind(f.Kind)}: {f.Caption ?? f.OpId} · {f.Reason}" + (f.RetrySafe ? "" : " · " + _t.MayHavePrinted)),
                PosViews.Button(_t.Retry, () => RetryAsync(f.OpId), Till),
                PosViews.Button(_t.Dismiss, () => Till.PrintFailures.Dismiss(f.OpId)),
            ]));

        page.Children.Add(PosViews.Row([
            PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))),
        ]));
        return page;
    }

    /// <summary>
    /// Any paper kind not listed here shows the generic text.
    /// </summary>
    private string Kind(PrintPaperKind kind) => kind switch
    {
        PrintPaperKind.Precheck => _t.KindPrecheck,
        PrintPaperKind.ShiftSlip => _t.KindShiftSlip,
        PrintPaperKind.ReceiptCopy => _t.KindReceiptCopy,
        PrintPaperKind.Writeoff => _t.KindWriteoff,
        _ => _t.KindOther,
    };

    private async Task CancelAsync(string opId)
    {
        // Any cancel result other than the three named ones shows as a failure.
        _note = await Till.PrintJobsClient.CancelAsync(opId) switch
        {
            BridgeJobCancel.Cancelled => _t.Cancelled,
            BridgeJobCancel.Printing => _t.CancelPrinting,
            BridgeJobCancel.NotFound => _t.CancelGone,
            _ => _t.CancelFailed,
        };
        await Till.RefreshPrintJobsAsync();
    }

    private async Task RetryAsync(string opId)
    {
        // The retry's outcome becomes the note. The page only redraws afterwards, and the failure
        // list itself updates through Changed.
        _note = await Till.Slips.RetryAsync(opId, Till.PaperText) switch
        {
            PrecheckOutcome.Queued => _t.RetryQueued,
            PrecheckOutcome.Failed f => PrintQueueTexts.Fill(_t.RetryFailed, "reason", f.Reason),
            _ => _t.Retried,
        };
        Draw();
    }
}
