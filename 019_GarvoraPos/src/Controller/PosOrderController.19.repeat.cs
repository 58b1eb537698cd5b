/*
 * Builds the local record of a cash shift closed while offline. The known shift, or a provisional
 * one when none is known, is marked closed at the current time with the counted cash and note, and
 * flagged Pending.
 */
using System.Linq;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Money.ShiftOps;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{

    private async Task<CashShiftRecord> ClosedOfflineAsync(
        string locationId, string shiftId, double countedCash, string? note, CancellationToken ct)
    {
        var closed = (await KnownShiftAsync(locationId, shiftId, ct) ?? ProvisionalShift(shiftId, locationId, 0d, null)) with
        {
            Status = "closed",
            ClosedAt = NowIso(),
            CountedCash = countedCash,
            CloseNote = note,
            Report = null,
            Pending = true,
        };
        // LocalReport receives the already closed record, so the report is computed after the
        // status and counts are set.
        return closed with { Report = LocalReport(closed, countedCash) };
    }
}
