#pragma warning disable IDE0260
using Garvora.Auth;
using Garvora.Core.Immutable;
using Garvora.Core.Threading;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Payment;
using Garvora.Orders.Report;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Print;
using Garvora.Pos.Payment;
using Garvora.Scan;
using Garvora.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BwReceipt = Garvora.Orders.Bill.Receipt;

namespace Garvora.Pos.Controller;

/// <summary>
/// Order, shift and receipt façade for the till.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{

    /// <summary>An exact local open shift, obtained without falling back on the appliance.</summary>
    private async Task<CashShiftRecord?> CurrentShiftReadAsyncLocal(
        string locationId, CancellationToken ct)
    {
        // This device's own ledger shift takes precedence over the cached copy; a closed cached
        // shift yields null.
        if (OwnOpenShiftFromLedger(locationId) is { } own) return ShiftLedger.ToRecord(own);
        CashShiftRecord? cached = await CachedShiftAsync(locationId, ct);
        return cached is { IsOpen: true } ? cached : null;
    }

    /// <summary>Shift history of a location (the X/Z screen list).</summary>
    public Task<IReadOnlyList<CashShiftRecord>> ListShiftHistoryAsync(
        string locationId, int limit = 30, CancellationToken ct = default)
        => _shifts.ListShiftsAsync(locationId, limit, ct: ct);

    /// <summary>The shift history narrowed by time window and/or cashier.</summary>
    public Task<IReadOnlyList<CashShiftRecord>> ListShiftHistoryAsync(
        string locationId, ShiftHistoryQuery q, CancellationToken ct = default)
        => _shifts.ListShiftsAsync(locationId, q.Limit, q.From, q.To, ct, q.CashierSub);

    /// <summary>Every receipt this location issued, from the receipts client.</summary>
    public Task<IReadOnlyList<Garvora.Pos.Money.Receipt>> LoadReceiptsAsync(
        string locationId, CancellationToken ct = default)
        => _receipts.LoadReceiptsAsync(locationId, ct);

    /// <summary>The orders folder of a location.</summary>
    public string OrderFolderOf(string locationId)
        => _orders.OrderFolder(locationId);

    /// <summary>The table label for a receipt: the known table code's name, else the
    /// QR code's name, else the code itself.</summary>
    public string? ReceiptTableLabel(string? qrCodeName, string? qrCode)
    {
        // The table code match ignores case. A blank name falls through to the QR name and then to
        // the code.
        string? name = _codeCache!
            .FirstOrDefault(c => string.Equals(c.Id, qrCode, StringComparison.OrdinalIgnoreCase))?.Name;
        if (!string.IsNullOrWhiteSpace(name)) return name;
        if (!string.IsNullOrWhiteSpace(qrCodeName)) return qrCodeName;
        if (!string.IsNullOrWhiteSpace(qrCode)) return qrCode;
        return null;
    }

    /// <summary>The loyalty-claim QR for a receipt, or null when no code is made. A claim
    /// key is stored back into the order's `loyaltyClaimKey`.</summary>
    public async Task<BillCodeLine?> LoyaltyClaimQrAsync(
        Garvora.Pos.Money.Receipt rc, string locationId, LoyaltyClaimConfig cfg,
        string brandDomain, string caption, CancellationToken ct = default)
    {
        string folder = _orders.OrderFolder(locationId);
        (string, string)? code = await LoyaltyClaim.FooterQrAsync(cfg, rc.Type, rc.OrderId, rc.IssuedAt, folder, brandDomain, caption,
            async (id, t) => await _orders.FetchOrderCanonAsync(folder, id, t).ConfigureAwait(false),
            async (id, key, t) => (await _orders.Actions.UpdateOrderFieldsAsync(folder, id,
                new JsonObject { ["loyaltyClaimKey"] = key }, t).ConfigureAwait(false)).Success,
            ct: ct).ConfigureAwait(false);
        // A null result means no claim code was made for this receipt.
        return code is { } c ? new BillCodeLine(c.Item1, c.Item2) : null;
    }
}
