namespace Garvora.Pos.Service.PrintQueue;

using System.Diagnostics.CodeAnalysis;
using Garvora.Orders.Bill;

/// <summary>One failed bill/kitchen receipt the shop confirmed is NOT on paper. Self-contained as a
/// value: the re-print works from exactly this document.
/// </summary>
public sealed record PrintFailure(
    string OpId,
    string LocationId,     // spooler location id of the device that failed
    PrintDocument Document, // the bill re-printed verbatim
    string Intent,         // target the re-print resolves to
    string Reason,
    bool RetrySafe,
    DateTimeOffset At,
    int Attempts,
    PrecheckRoute? Route = null)
{
    /// <summary>The paper lane this failure belongs to, derived from the opId
    /// (<see cref="PrintFailureLog.KindOf"/>).</summary>
    public PrintPaperKind Kind => PrintFailureLog.KindOf(OpId);

    /// <summary>Operator-facing identity of WHAT didn't print — the first non-blank line of the
    /// document, cut at its first line break. Null when the document has no such line.</summary>
    public string? Caption
        => Document.Lines
            .Select(l => l.Text ?? l.Left)
            .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))
            ?.Split('\n')[0].Trim();
}
