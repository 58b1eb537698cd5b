using System.Collections.Generic;
using Garvora.Core.Models;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.Layaway;

namespace Garvora.Pos.Controller;

/// <summary>
/// The layaway boundary's one read model — everything the payment dialog
/// renders onto: the order it will settle, the layaway file, the location, the
/// currency, and the fiscal-readiness facts the scope rule reads.
/// </summary>
public sealed record LayawayState(
    OrderSummary Order, // the order — id / room / table for labels
    OrderFile File, // the full order file
    string? LocationId, // the posting location
    string? Currency, // the menu currency
    double Total, // the order dues
    PosLayaway? Layaway, // the layaway file — null before the first deposit
    IReadOnlyList<PosAdvanceEntry> Advances, // the deposit moves
    bool HasPartials, // a real partial stands in the file
    FiscalPayCaps? Caps, // the device fiscal caps — null until probed
    bool Ru // host: the ОФД family — the scope rule's input
)
{
    /// <summary>
    /// The ACTIVE layaway, if any. A reverted layaway is closed history, not in
    /// force.
    /// </summary>
    public PosLayaway? Active => Layaway is { Active: true } p ? p : null;

    /// <summary>
    /// The deposit seller's money — the order dues against the deposited
    /// total.
    /// </summary>
    public LayawayMoney Money => PosLayaways.Money(Total, Advances);

    /// <summary>
    /// Whether a fiscal settle can hold — the scope rule's verdict.
    /// </summary>
    public bool FiscalReady => PosLayaways.FiscalReady(Ru, Caps);
}

/// <summary>
/// Where a layaway dialog's <see cref="LayawayPrepare.State"/> comes from at the gesture. A terminal
/// <see cref="LayawayPrepare.Block"/> means the settlement was refused, so no dialog opens.
/// </summary>
public sealed record LayawayPrepare(
    LayawayBlock Block, // the prepare verdict — the caller renders the matching notice on a miss
    LayawayState? State = null // the dialog's read model, when the prepare answered for one
);

/// <summary>
/// The deposit act's outcome, one record for the whole fork.
/// <see cref="Fiscal"/> is null when no fiscal leg ran. <see cref="MovementFailed"/>
/// means the act reached its move stage and recording failed. <see cref="Error"/> names a
/// closed door, apart from a refusal.
/// </summary>
public sealed record LayawayDepositResult(
    bool Refused, // the operator declined the confirm dialog — nothing ran
    bool Signalled, // a value-bearing anchor printed — the caller discloses it
    PosLayaway? Layaway, // the layaway after a successful deposit
    PosAdvanceEntry? Advance, // the recorded deposit move
    Garvora.Orders.Pay.FiscalOutcome? Fiscal, // the fiscal leg — null for the account fork, partial
    bool MovementFailed, // the staged act reached its move and recording failed
    string? Error = null // a closed door, named apart from a refusal
);
