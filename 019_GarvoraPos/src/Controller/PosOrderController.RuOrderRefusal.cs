/*
 * Checks an order's items against the inventory index's Ru data through RuSaleGate and returns
 * whatever refusal text the gate produces.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{

    private async Task<string?> RuOrderRefusalAsync(OrderFile file, CancellationToken ct)
    {
        // The inventory index is fetched on every call, and only its Ru part is passed on.
        InventoryIndex index = await _s.Products.InventoryIndexAsync(ct);
        // Each item becomes a RuSaleLine, named by its ItemId when ItemName is null. The
        // remote-sale check on the whole file goes in with the refusal texts.
        return RuSaleGate.SaleRefusalText(
            file.Items.Select(i => new RuSaleLine(i.ItemId, i.VariantId, i.ItemName ?? i.ItemId)),
            index.Ru, true, Texts.EgaisSaleRefused, Texts.MarkingSaleRefused,
            AlcoholRemoteSale.Of(file), Texts.AlcoholRemoteRefused);
    }
}
