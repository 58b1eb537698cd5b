using Garvora.Orders.RuSale;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Membership;
using Garvora.Pos.Sync;
using Garvora.Pos.Taking;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// A quick tile tapped <paramref name="times"/> times: adds its line, opens its options or combo
    /// picker, or refuses it with one message.
    /// </summary>
    private async Task<PosQuickTileTap> HandleQuickTileAsync(string tileId, int times, CancellationToken ct)
    {
        if (T.Submitting) return null;                  // belt over the disabled pad
        var qTexts = PosQuickTileTexts.ForLocale(_o.Locale);
        if (!T.View.QuickTiles.TryGetValue(tileId, out var tile))
        {
            // A stale render — the config/catalog changed under the page.
            return new PosQuickTileTap(PosQuickTileAction.Refuse, qTexts.GoneText(tileId), null);
        }
        var menuItem = MenuItem(tile.ItemId);
        if (menuItem == null)
            return new PosQuickTileTap(PosQuickTileAction.Refuse, qTexts.GoneText(tile.Label ?? tile.Summary ?? tile.ItemId), null);
        // A stoplisted, hidden or off-schedule item turns the tile away, the same as the full menu.
        if (menuItem.Stoplist || menuItem.Status == "hidden" || T.OffSchedule(menuItem, null)) return null;
        // A read failure of the location's index is logged, not fatal: the tap carries on without it.
        InventoryIndex index = null;
        try { index = await _s.Products.InventoryIndexAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _o.OnError?.Invoke(ex, "quick tile index failed"); }
        // Marking countries: the same refusal the full menu gives, as the persistent error line.
        if (RuSaleGate.IsRuMarkingCountry(T.Location?.Country) && index != null)
        {
            // The marking check needs the index's Ru data, so it runs only when the index loaded.
            if (RuSaleGate.TapRefusalText(menuItem.Id, menuItem.Name, index.Ru,
                    true, EgaisTapTemplate(T.Location?.Country),
                    MarkingTapTemplate(T.Location?.Country, menuItem.SoldByWeight == true),
                    T.TargetOrder is { } target ? AlcoholRemoteSale.Of(target) : null,
                    Texts.AlcoholRemoteRefused) is { } refusal)
            {
                // The refusal is remembered so that a later passing tap clears this line and
                // leaves other errors alone.
                _egaisTapNotice = refusal;                     // render owns the visible state
                SetTaking(t => t with { Error = refusal });    // the persistent red line
                return null;
            }
            // Once the tap passes again, clear only our own earlier line.
            if (_egaisTapNotice is { } tapPrev)
                SetTaking(t => t.Error == tapPrev ? t with { Error = null } : t);
            _egaisTapNotice = null;
        }
        // A weighed item ignores times and opens its options with a quantity of 1.
        if (menuItem.SoldByWeight == true
            || index?.ByItemId.GetValueOrDefault(menuItem.Id)?.SoldByWeight == true)
            return new PosQuickTileTap(PosQuickTileAction.Options, null, menuItem, null, 1, true); // weights go through the menu path
        // Without an index there are no SKUs, so the tile has no valid variants.
        var skus = index?.SkusByItem.GetValueOrDefault(menuItem.Id)
            ?? Array.Empty<ScanProduct>();
        var validVariants = skus.Select(p => BarcodeIndex.CatalogRefOf(p).VariantId)
            .Where(v => v != null).Select(v => v!).ToHashSet(StringComparer.Ordinal);
        // Only an item with combo slots needs the combo blocks.
        Func<string, PosComboBlock?> blockOf = PosComboConfigure.HasSlots(menuItem)
            ? await ComboBlocksAsync(ct)
            : null;
        var r = PosQuickTiles.Resolve(menuItem, tile, validVariants, blockOf);
        var title = PosQuickTiles.Title(tile, menuItem.Name, QuickTileNames);
        // Quantity 2 on a tile tapped 3 times adds 6.
        var qty = r.Quantity * times;
        switch (PosQuickTiles.ActionOf(menuItem, r, tile))
        {
            case PosQuickTileAction.Add:
                // The variant the tile carries, as a scanned SKU.
                ScanSku tapEditedSku = null;
                if (r.VariantId is { } variantId)
                {
                    // A variant missing from the SKUs is still added, as a bare ScanSku of its id.
                    var pickedSku = skus.FirstOrDefault(p => BarcodeIndex.CatalogRefOf(p).VariantId == variantId);
                    tapEditedSku = pickedSku != null
                        ? BarcodeIndex.ScanSkuOf(pickedSku, new ScannedCatalogRef(menuItem.Id, variantId), menuItem.Name)
                        : new ScanSku(variantId);
                }
                // A combo tile with preset choices asks for the choice when the line is added.
                var tapPicks = PosQuickTiles.ComboPicks(menuItem, r,
                    id => MenuItem(id)?.Name);
                // Any preset combo pick makes the line ask for its choice.
                AddLine(menuItem, r.Variants, r.Addons, qty,
                    tapPicks.Count > 0, null, false, tapEditedSku,
                    r.Modifiers, null, tapPicks);
                return new PosQuickTileTap(PosQuickTileAction.Add, null, menuItem, null, qty);
            case PosQuickTileAction.Options:
                // Any open modal or line edit is dropped before the item's options open.
                OpenItemOptions(menuItem);
                return new PosQuickTileTap(PosQuickTileAction.Options, qTexts.DriftText(r.Drift), menuItem, null, qty);
            case PosQuickTileAction.Combo:
                // A combo opens its picker with the tile's previous choice.
                return new PosQuickTileTap(PosQuickTileAction.Combo, qTexts.DriftText(r.Drift), menuItem,
                    PosQuickTiles.ComboPrevious(tile), qty);
            default:
                // A refusal reports a quantity of 1, whatever the taps.
                return new PosQuickTileTap(PosQuickTileAction.Refuse, qTexts.CannotText(title, r.Drift), menuItem, null, 1);
        }
    }

    /// <summary>
    /// Membership sale: the tariff is the receipt's price, split by the tender, and the tendered
    /// CASH goes into the drawer once the receipt was not refused.
    /// </summary>
    public async Task<StandaloneSaleResult> RecordMembershipSaleAsync(MembershipSaleDraft draft, IssuedMembership issued,
        string lineName, string locationId, string shiftId, ReceiptAudit audit, JsonObject terminal, CancellationToken ct)
    {
        // The write gate is checked before any receipt or drawer work starts.
        PosWriteGate.Current.Ensure(PosWritePoint.StoredValue, nameof(RecordMembershipSaleAsync));
        // A tender that cannot split the price is rejected before anything is issued.
        var split = PosMembershipSale.Split(draft.Tender, draft.PriceMinor)
            ?? throw new ArgumentException("tender", nameof(draft));
        var currency = CurrencyFor(locationId);
        var price = PosMembershipSale.Major(draft.PriceMinor);
        var payments = PosMembershipSale.FiscalPayments(split);
        // Any card part makes the receipt's method "card". Only an all-cash tender is "cash".
        var method = split.CardMinor == 0 ? "cash" : "card";
        // Split payments are attached only for a mixed tender of more than one payment.
        var input = new StandaloneReceiptInput(StandaloneReceiptKind.MembershipSale, locationId,
            PosMembershipSale.OpId(issued.MembershipId), lineName, price, (int)draft.PriceMinor, currency, method,
            shiftId, audit, terminal, 20000)
        {
            SplitPayments = payments.Count > 1 ? [.. payments.Select(p => (p.Item1, p.Item2))] : null,
        };
        var result = await _issuer.IssueStandaloneAsync(input, ct);
        // The drawer is moved only for a positive cash part and a receipt that was not refused.
        // Otherwise drawer stays null.
        var drawer = split.CashMinor > 0 && !result.Refused
            ? await MovementBestEffortAsync(locationId, shiftId, PosMembershipSale.Major(split.CashMinor),
                string.IsNullOrEmpty(issued.Last4) ? lineName : lineName + " ••" + issued.Last4,
                PosMembershipSale.MovementOpId(issued.MembershipId), ct)
            : null;
        return new StandaloneSaleResult(result.Receipt, result.Fiscal, drawer, null, result.ReceiptPending);
    }
}
