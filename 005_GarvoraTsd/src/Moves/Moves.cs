using System.Collections.Generic;
using Garvora.Tsd.Batches;

namespace Garvora.Tsd.Moves;

/// The setup chosen before a move: counterpart warehouse, optional supplier, return receipt, or the no-receipt flag.
public sealed record MovesSetup(TsdWarehouse? Counterpart = null, SupplierRef? Supplier = null, ReturnReceipt? Receipt = null, bool NoReceipt = false);

/// A photographed product awaiting its lines.

/// <param name="Lines">The photo lines.</param>

/// <param name="Attach">Whether the result is attached back to the line.</param>
public sealed record PendingPhoto(TsdProduct Product, IReadOnlyList<PhotoLine> Lines, bool Attach);

/// A notice line for the moves screen.
/// <param name="Arg">Optional argument for the message text.</param>

/// <param name="Fefo">Optional FEFO hint, or null.</param>
public sealed record MovesNote(MovesNoteKind Kind, bool Error = false, string? Arg = null, FefoHint? Fefo = null);
