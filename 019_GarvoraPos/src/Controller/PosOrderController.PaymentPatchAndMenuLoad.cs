using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Core.Storage;
using Garvora.Device;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Data;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// The POS taking/table-order flow as a headless controller: offline payment, live-order edits
/// echoed to the cloud, and menu loading with a cache fallback.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{

    private JsonObject PosPaymentPatch(string method, double total, double tip,
        string? shiftId, string? cashierSub, string? operatorSub, string? paidAt = null)
    {
        // One stamp for every field.
        var iso = paidAt ?? NowIso();
        var pp = new JsonObject { ["method"] = method, ["total"] = total };
        // A zero or negative tip is left out of the patch entirely.
        if (tip > 0) pp["tip"] = tip;
        pp["paidAt"] = iso;
        if (!string.IsNullOrWhiteSpace(shiftId)) pp["shiftId"] = shiftId;
        if (!string.IsNullOrWhiteSpace(cashierSub)) pp["cashierSub"] = cashierSub;
        // Always present, even empty.
        pp["operatorSub"] = operatorSub ?? "";
        return new JsonObject
        {
            ["status"] = "paid",
            ["paymentMethod"] = method,
            ["posPayment"] = pp,
            ["updatedAt"] = iso,
        };
    }

    private void LoadMenuInto(LocationInfo loc)
    {
        // Starting a new job cancels any earlier menu load. This stops a slow fetch for a previous
        // location from overwriting this one.
        var cts = StartJob(ref _menuLoad);
        // The old menu is cleared and the location is recorded before launch, so price mirrors
        // never reflect the previous location's menu.
        _rawMenu = null;
        _rawMenuLocationId = loc.Id;
        RefreshPriceMirrors();
        LaunchJob(cts, async ct =>
        {
            // Cache first (show something while the fetch happens), then a fresh fetch
            // overwrites it on success. A failed/offline fetch keeps whatever was shown;
            // with no cache either, the load is marked failed.
            CachedMenu? cached = null;
            try { cached = _s.Menu.PeekMenu(loc.S3Prefix, _o.Locale); } catch (Exception ex) when (ex is not OperationCanceledException) { }
            if (cached is not null)
                ApplyMenu(cached.Menu, null, loc.Id);

            CdnMenu? fresh = null;
            try { fresh = await _s.Menu.FetchMenuOrNullAsync(loc.S3Prefix, _o.Locale, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            // A cancelled load stops here, so a superseded job never updates the loading state.
            ct.ThrowIfCancellationRequested();
            // A fresh menu replaces the cached one. When the fetch fails, the cache stays in
            // place, stamped with its fetch time, or 0 when that time is unknown.
            if (fresh is not null)
                ApplyMenu(fresh, null, loc.Id);
            else if (cached is not null)
                SetTaking(t => t with
                {
                    Loading = false,
                    MenuCachedAtMs = cached.FetchedAtMs ?? 0,
                    MenuLoadFailed = false,
                });
            else
                SetTaking(t => t with { Loading = false, MenuLoadFailed = true });
        });
    }

}
