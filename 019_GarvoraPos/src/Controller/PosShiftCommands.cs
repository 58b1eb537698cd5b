using Garvora.Pos.Money;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Sync;
using Garvora.Sync;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Controller;

/// <summary>
/// The journal-backed shift operations (OPEN/CASH_MOVEMENT/CLOSE). Every
/// implementation returns an explicit <see cref="ShiftJournal.Result"/>;
/// the real adapter delegates to <see cref="ShiftJournal"/>.
/// </summary>
public interface IPosShiftCommands
{
    Task<ShiftJournal.Result> OpenAsync(string locationId, double openingFloat, string note,
        CancellationToken ct = default);

    Task<ShiftJournal.Result> MovementAsync(string locationId, string shiftId,
        string type, double amount, string reason,
                string? movementOpId = null, CancellationToken ct = default, string? operationId = null,
                SupplierPayout payout = null);

    Task<ShiftJournal.Result> CloseAsync(string locationId, string shiftId,
        double countedCash, string note, CancellationToken ct = default);

    Task<bool> HasPendingAsync(string locationId);

    /// <summary>
    /// Close with the open shift's locally-computed totals embedded.
    /// Default = plain close.
    /// </summary>
    Task<ShiftJournal.Result> CloseWithLocalAsync(string locationId, string shiftId,
        double countedCash, string note, ShiftOps.LocalTotals local,
        CancellationToken ct = default) => CloseAsync(locationId, shiftId, countedCash, note, ct);

    /// <summary>
    /// Close with the local totals and the structured close extras.
    /// Default = <see cref="CloseWithLocalAsync"/>.
    /// </summary>
    Task<ShiftJournal.Result> CloseWithExtrasAsync(string locationId, string shiftId,
        double countedCash, string note, ShiftOps.LocalTotals local, CloseExtras extras,
        CancellationToken ct = default) => CloseWithLocalAsync(locationId, shiftId,
            countedCash, note, local, ct);

    /// <summary>OPEN with the declared float broken down as a
    /// <see cref="CashCount"/>. Default = plain open.</summary>
    Task<ShiftJournal.Result> OpenWithCountAsync(string locationId, double openingFloat,
        string note, CashCount count, CancellationToken ct = default)
        => OpenAsync(locationId, openingFloat, note, ct);
}

/// <summary>
/// Journal-backed shift commands. Every operation is refused with
/// "design_mode" while the POS write gate holds its write point.
/// </summary>
public sealed class ShiftJournalCommands : IPosShiftCommands
{
    private readonly ShiftJournal _journal;
    public ShiftJournalCommands(ShiftJournal journal) => _journal = journal;

    /// <summary>
    /// Returns null when the gate lets the call through, so callers chain with ?? into the journal.
    /// Otherwise it returns an already completed Failed result with reason "design_mode". The
    /// caller's member name goes to the gate, so this must be called directly from the public
    /// method.
    /// </summary>
    private static Task<ShiftJournal.Result>? Frozen(PosWritePoint point,
        [CallerMemberName] string member = "")
    {
        if (!PosWriteGate.Current.Refuses(point, member))
            return null;
        return Task.FromResult<ShiftJournal.Result>(new ShiftJournal.Result.Failed(null, "design_mode"));
    }

    /// <summary>
    /// The plain open passes no cash count; only OpenWithCountAsync forwards one.
    /// </summary>
    public Task<ShiftJournal.Result> OpenAsync(string locationId, double openingFloat, string note,
        CancellationToken ct = default)
        => Frozen(PosWritePoint.Shift) ?? _journal.OpenAsync(locationId, openingFloat, note, ct, null);

    public Task<ShiftJournal.Result> MovementAsync(string locationId, string shiftId,
        string type, double amount, string reason,
        string? movementOpId = null, CancellationToken ct = default, string? operationId = null,
        SupplierPayout payout = null)
    {
        // Only movements without an operation id are checked against the gate. One carrying an
        // operation id always reaches the journal, even while design mode holds.
        var refused = operationId == null ? Frozen(PosWritePoint.CashMovement) : null;
        return refused ?? _journal.MovementAsync(locationId, shiftId, type, amount, reason,
            movementOpId, ct, operationId, payout);
    }

    /// <summary>
    /// The plain close sends neither local totals nor extras. A null local in the variants below
    /// likewise becomes a null JSON argument.
    /// </summary>
    public Task<ShiftJournal.Result> CloseAsync(string locationId, string shiftId,
        double countedCash, string note, CancellationToken ct = default)
        => Frozen(PosWritePoint.Shift) ?? _journal.CloseAsync(locationId, shiftId, countedCash, note, ct, null, null);

    public Task<ShiftJournal.Result> CloseWithLocalAsync(string locationId, string shiftId,
        double countedCash, string note, ShiftOps.LocalTotals local,
        CancellationToken ct = default)
        => Frozen(PosWritePoint.Shift)
           ?? _journal.CloseAsync(locationId, shiftId, countedCash, note, ct, local?.ToJson(), null);

    public Task<ShiftJournal.Result> CloseWithExtrasAsync(string locationId, string shiftId,
        double countedCash, string note, ShiftOps.LocalTotals local, CloseExtras extras,
        CancellationToken ct = default)
        => Frozen(PosWritePoint.Shift)
           ?? _journal.CloseAsync(locationId, shiftId, countedCash, note, ct, local?.ToJson(), extras);

    public Task<ShiftJournal.Result> OpenWithCountAsync(string locationId, double openingFloat,
        string note, CashCount count, CancellationToken ct = default)
        => Frozen(PosWritePoint.Shift) ?? _journal.OpenAsync(locationId, openingFloat, note, ct, count);

    /// <summary>
    /// This only reads, so it is never gated and still answers while design mode holds.
    /// </summary>
    public Task<bool> HasPendingAsync(string locationId) => _journal.HasPendingAsync(locationId);
}

/// <summary>
/// Payment ports over the sync journal. The engine is read through a getter
/// on every call; a missing engine reports nothing uncertain or queued.
/// </summary>
public static class PosJournalPorts
{
    /// <summary>True when the journal holds a financially uncertain command
    /// for the order.</summary>
    public static System.Func<string, CancellationToken, Task<bool>> PaymentUncertainOf(
        System.Func<SyncEngine> engine)
        => (orderId, _) => Task.FromResult(
            engine()?.Journal.FinancialUncertain(SignalRoutes.OrderEntity(orderId)) is not null);

    /// <summary>True when the journal holds a non-rejected command for the
    /// order carrying the same payment timestamp.</summary>
    public static System.Func<string, string, CancellationToken, Task<bool>> PaymentQueuedOf(
        System.Func<SyncEngine> engine)
        => async (orderId, paidAt, _) =>
        {
            // The getter is read once per call; with no engine the payment counts as not queued.
            var current = engine();
            if (current is null) return false;
            var records = await current.Journal.EntityRecordsAsync(SignalRoutes.OrderEntity(orderId))
                .ConfigureAwait(false);
            // Rejected commands never count. The timestamp is compared as a plain string, so
            // another text form of the same time does not match.
            return records.Any(r => r.State != CommandState.Rejected && PaidAtOf(r.PayloadJson) == paidAt);
        };

    /// <summary>
    /// Gives null unless the payload parses to an object whose posPayment object holds a string
    /// paidAt. For example, {"posPayment":{"paidAt":"T1"}} gives "T1".
    /// </summary>
    private static string? PaidAtOf(string payload)
        => JsonText.ParseObject(payload)?["posPayment"] is JsonObject payment
           && payment["paidAt"] is JsonValue v
           && v.TryGetValue<string>(out var paidAt)
            ? paidAt
            : null;
}
