namespace Garvora.Pos.Service.PrintQueue;

// Repeat of PrintFailure.cs (same members, no Caption); left out of the build.
/// <summary>
/// A print job the printer refused (<c>Orders.Bill.PrecheckOutcome.Failed</c>): a pre-account, a fiscal slip, a receipt copy or
/// a write-off slip. Re-printing goes through <see cref="TrackedSlipPrinter.RetryAsync"/>, which rebuilds the job from this row.
/// </summary>
/// <param name="OpId">Identifies the job; noting the same job again updates its row.</param>
/// <param name="LocationId">The location the job was printed for.</param>
/// <param name="Document">The original rendered document — the thing the re-print is built from.</param>
/// <param name="Intent">How the slip was routed to the right printer.</param>
/// <param name="Reason">The printer's reason — shown as is.</param>
/// <param name="RetrySafe">Whether re-printing can't land twice.</param>
/// <param name="At">Last failure (UTC).</param>
/// <param name="Attempts">How many times the job has failed.</param>
/// <param name="Route">The printer route the job went to; a re-print reuses it.</param>
public sealed record PrintFailure(
    string OpId, string LocationId, Garvora.Orders.Bill.PrintDocument Document, string Intent, string Reason, bool RetrySafe,
    DateTimeOffset At, int Attempts = 1, Garvora.Orders.Bill.PrecheckRoute? Route = null)
{
    /// <summary>Is this a pre-account (<c>pre_</c>), a slip (<c>slip_</c>), a receipt copy (<c>rcopy_</c>) or a write-off slip (<c>poswo_</c>).</summary>
    public PrintPaperKind Kind => PrintFailureLog.KindOf(OpId);
}
