using Garvora.Orders.Bill;
using Garvora.Pos.Print;

namespace Garvora.Pos.Service.PrintQueue;

/// <summary>
/// <c>PrecheckPrinter</c> wrapper that notes every outcome in the failure queue: a failed job gets a row, a successful one
/// clears its row.
/// </summary>
public sealed class TrackedSlipPrinter(PrecheckPrinter inner, PrintFailureLog log)
{
    /// <summary>The failure queue.</summary>
    public PrintFailureLog Log => log;

    public async Task<PrecheckOutcome> PrintAsync(
        string locationId, PrintDocument document, string opId, PrecheckText s, CancellationToken ct = default,
        string intent = "precheck", PrecheckRoute? route = null)
    {
        // In design mode no job reaches a printer.
        if (Garvora.Pos.Design.Session.PosWriteGate.Current.Refuses(Garvora.Pos.Design.Session.PosWritePoint.Print, "PrintAsync"))
            return new PrecheckOutcome.Failed("design_mode", true);
        // A design-mode refusal returns above this and is never noted, so it adds no row to the
        // queue.
        var outcome = await inner.PrintAsync(locationId, document, opId, s, ct, intent, route).ConfigureAwait(false);
        // If the inner print throws or is cancelled, this is skipped and any existing row stays as
        // it was.
        log.Note(locationId, document, opId, intent, outcome, route);
        return outcome;
    }

    /// <summary>
    /// Fiscal print, through the same queue; the row keeps a fiscal route so a re-print goes back through this path.
    /// </summary>
    public async Task<PrecheckOutcome> PrintFiscalAsync(
        string locationId, PrintDocument document, string opId, string kind, bool allowed, FiscalPrintTarget kkt, PrecheckText s,
        FiscalPrintTexts t, CancellationToken ct = default)
    {
        if (Garvora.Pos.Design.Session.PosWriteGate.Current.Refuses(Garvora.Pos.Design.Session.PosWritePoint.Print, "PrintFiscalAsync"))
            return new PrecheckOutcome.Failed("design_mode", true);
        // The fiscal kind is stored as the row's intent. RetryAsync later passes it back here as
        // kind.
        var outcome = await inner.PrintFiscalAsync(locationId, document, opId, kind, allowed, kkt, s, t, ct).ConfigureAwait(false);
        // The route is built with Fiscal = true, which is what sends a retry down the fiscal
        // branch. A missing DeviceId becomes "".
        log.Note(locationId, document, opId, kind, outcome,
            new PrecheckRoute(new PrinterTarget(kkt.DeviceId ?? "", kkt.BridgeId, kkt.Name) { Fiscal = true }));
        return outcome;
    }

    /// <summary>
    /// Re-print the failed job from the queue with its stored intent and route, without opening the drawer.
    /// </summary>
    public Task<PrecheckOutcome> RetryAsync(string opId, PrecheckText s, CancellationToken ct = default, FiscalPrintTexts? t = null)
    {
        var f = log.Find(opId);
        // A missing row comes back as a failed outcome, not an exception, and the queue is left
        // untouched.
        if (f is null) return Task.FromResult<PrecheckOutcome>(new PrecheckOutcome.Failed($"{opId}: not in the queue", true));
        // A fiscal failure goes back through the fiscal branch with a fresh fiscal target; everything else through the plain path.
        if (f.Route?.Target is { Fiscal: true } kkt && f.Intent is { Length: > 0 })
            return PrintFiscalAsync(f.LocationId, f.Document with { OpenDrawer = false }, f.OpId, f.Intent,
                PosPrintDocCatalog.Current.Def(f.Intent) is { FiscalAllowed: true }, PrintDocPaper.FiscalOf(kkt), s, t ?? FiscalPrintTexts.En, ct);
        // Same opId, so the Note in the print path updates this row: success clears it, another
        // failure raises Attempts. The drawer stays shut on every retry.
        return PrintAsync(f.LocationId, f.Document with { OpenDrawer = false }, f.OpId, s, ct, f.Intent, f.Route);
    }
}
