using System.Collections.Generic;

namespace Garvora.Tsd.Cells;

/// <summary>Camera-less in-process hand-off (spec TSD-D-23) — a final stand-in for a barcode scanner, via the input seam's read-path suppression: what the caller hands in should only satisfy already-asked probes, never pre-consume a future one (spec TSD-D-24). Set on attach, cleared on detach, single-slot (the last attached counting session wins).</summary>
public static class CellsHandoff
{
    /// <summary>
    /// Volatile so an assignment on one thread is seen by readers on others; a new value simply
    /// replaces the old, with no merge.
    /// </summary>
    private static volatile ReceiptItems? _receipt;

    /// <summary>The typed answers to hand-offed probes — keyed by the scanning session's id.</summary>
    public sealed record ReceiptItems(
        string SessionId,
        IReadOnlyDictionary<string, double> Items);

    /// <summary>Set to hand offed item ids to the attached counting session; cleared on detach.</summary>
    public static ReceiptItems? Receipt
    {
        get => _receipt;
        // Null clears the slot; there is no check that the replaced value belonged to the same
        // session.
        set => _receipt = value;
    }
}
