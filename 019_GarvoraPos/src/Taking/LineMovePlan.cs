using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Taking;

/// <summary>A drag-style move this plan carried positions onto (ORDERS_TAKING "Pos im Auftrag").</summary>
public sealed record PosMove(double Qty, string ToLineId, string ToOrderId);

/// <summary>
/// The entire plan of one Absetzen or one Selektion, computed from the same
/// pre-switch snapshot the UI saw (ORDERS_TAKING "X präsentiert genau das
/// Ereignis das er ausführt" — Selektion, Vorschau und Buchung sind EIN
/// Pfad) and applied in one lock + one save.
/// </summary>
public sealed record LineMovePlan(
    IReadOnlyList<JsonObject> Moved, IReadOnlyList<JsonObject> Remaining,
    IReadOnlyList<string> RemovedLineIds, IReadOnlyList<string> ChangedLineIds,
    IReadOnlyList<string> VoidLineIds, IReadOnlyDictionary<string, PosMove> PosMoves,
    double Amount);
