using System.Windows;
using System.Windows.Controls;
using Garvora.Tsd.Shell;
using Garvora.Tsd.UI.Common;

namespace Garvora.Tsd.UI.Cells;

using Cells = global::Garvora.Tsd.Cells;
using Strings = global::Garvora.Tsd.Strings;

/// <summary>
/// Registers the cell placement screens: the catalog entries, the
/// receipt putaway link slot and the stocktake-by-cells panel. The
/// screen itself lives in <see cref="CellsScreen"/>.
/// </summary>
[TsdUiModule]
public static class CellsScreens
{
    /// <summary>
    /// The owner tag of every registration made here.
    /// </summary>
    public const string Owner = "TSD-33";

    /// <summary>
    /// Register the cell placement operations, the cell count panel and
    /// the receipt and stocktake link slots.
    /// </summary>
    public static void Register(OperationRegistry registry)
    {
        registry.Register(TsdOperationKind.Relocation, Owner,
            ctx => new CellsScreen(ctx));
        // The putaway operation opens the same cells screen.
        registry.Register(TsdOperationKind.Putaway, Owner,
            ctx => new CellsScreen(ctx));
        // The panel key must match the one looked up and opened by the stocktake slot.
        registry.RegisterPanel("cells-count", Owner, ctx => new CellCountScreen(ctx));
        registry.RegisterSlot("receipt.posted", Owner, ReceiptPutawaySlot);
        // The stocktake slot ignores the slot argument it is given.
        registry.RegisterSlot("stocktake.start", Owner, (ctx, _) => StocktakeCellsSlot(ctx));
    }

    private static readonly Dictionary<string, Cells.CellsStore> Stores = new(StringComparer.Ordinal);

    /// <summary>
    /// One persistent store per user — the screens are stateless views,
    /// so reopening the screen restores its state.
    /// </summary>
    public static Cells.CellsStore StoreFor(TsdOperationContext ctx)
    {
        // The dictionary is shared by every screen instance; the lock keeps two first opens for
        // one user from creating two stores.
        lock (Stores)
        {
            // Keyed by identity with ordinal comparison, so identities differing only by case get
            // separate stores. A store is created once and kept for the process lifetime.
            if (!Stores.TryGetValue(ctx.Who.Identity, out var store))
                Stores[ctx.Who.Identity] = store = Cells.CellsStore.For(
                    ctx.Runtime.Layout.Root, ctx.Who.Identity);
            return store;
        }
    }

    /// <summary>The cells replica joined with the on-hand stock slice.</summary>
    public static Task<Cells.CellsView> SnapshotView(TsdOperationContext ctx)
    {
        var meta = ctx.Meta();
        var stock = new Dictionary<string, double>(StringComparer.Ordinal);
        // A product appearing in several stock rows keeps only the last row's quantity; rows are
        // not summed.
        foreach (var row in ctx.Snapshot.StockRows(ctx.Scope))
            stock[row.ProductId] = row.Qty;
        // Meta may be null, in which case the view is built from null cells JSON and no sync time.
        return Task.FromResult(Cells.CellsView.FromSnapshot(meta?.CellsJson, stock, meta?.SyncedAtMs));
    }

    /// <summary>
    /// Whether putaway requires the destination cell to be scanned
    /// (server setting, on by default).
    /// </summary>
    public static bool RequireCellScan(TsdOperationContext ctx)
        => ctx.Settings.Bool("cells.requireScanOnPutaway", true);

    /// <summary>
    /// The message text for an outcome. Its named arguments: name, cell,
    /// from, qty, n, skipped.
    /// </summary>
    public static string OutcomeText(Cells.CellsOutcome o, Func<string, string>? nameOf = null)
    {
        // Only the "name" argument goes through the resolver; every other argument is shown as raw
        // text.
        string A(string k) => k == "name" && nameOf is not null ? nameOf(o.Arg(k)) : o.Arg(k);
        // Any message not listed, including new enum members, falls through to the moved-all text.
        return o.Msg switch
        {
            Cells.CellsMsg.PickCell => Strings.CellsStrings.PickCell(A("name"), A("qty")),
            Cells.CellsMsg.Placed => Strings.CellsStrings.Placed(A("name"), A("qty"), A("cell")),
            Cells.CellsMsg.Moved => Strings.CellsStrings.Moved(A("name"), A("qty"), A("from"), A("cell")),
            Cells.CellsMsg.CellInfo => Strings.CellsStrings.CellInfo(A("cell")),
            Cells.CellsMsg.ScanFrom => Strings.CellsStrings.ScanFromFirst,
            Cells.CellsMsg.PickProduct => Strings.CellsStrings.PickProduct(A("cell")),
            Cells.CellsMsg.NeedMarking => Strings.CellsStrings.NeedMarking(A("name")),
            Cells.CellsMsg.Duplicate => Strings.CellsStrings.DuplicateCode,
            Cells.CellsMsg.OtherWarehouse => Strings.CellsStrings.OtherWarehouse,
            Cells.CellsMsg.UnknownCell => Strings.CellsStrings.UnknownCell(A("cell")),
            Cells.CellsMsg.SameCell => Strings.CellsStrings.SameCell,
            Cells.CellsMsg.OverSource => Strings.CellsStrings.OverSource(A("cell"), A("qty")),
            Cells.CellsMsg.OverUnplaced => Strings.CellsStrings.OverUnplaced(A("qty")),
            Cells.CellsMsg.ScanRequired => Strings.CellsStrings.ScanRequired,
            Cells.CellsMsg.Closed => Strings.CellsStrings.SessionClosed,
            Cells.CellsMsg.NothingInCell => Strings.CellsStrings.NothingInCell(A("cell")),
            _ => Strings.CellsStrings.MovedAll(A("from"), A("cell"), A("n"))
                 + (int.TryParse(A("skipped"), out var sk) && sk > 0
                    ? " " + Strings.CellsStrings.SkippedMarked(A("skipped"))
                    : "")
        };
    }

    // ---- terminal integrations (link slots) ---------------------------

    /// <summary>
    /// The receipt-result link: the posted receipt becomes the cells
    /// screen's handoff; the slot is empty when the module is off, the
    /// operation is disabled on the terminal, or there is no session.
    /// </summary>
    private static object ReceiptPutawaySlot(TsdOperationContext ctx, string? receiptSessionId)
    {
        var open = ctx.OpenOperation;
        // An empty ContentControl stands in for the slot so the host always gets a visual object
        // back.
        if (receiptSessionId is null || open is null || !ctx.Settings.CellsEnabled)
            return new ContentControl();
        // A missing meta or missing availability entry leaves the link shown; only an explicit
        // Enabled of false hides it.
        var availability = ctx.Meta()?.Operations.GetValueOrDefault(TsdOperationKind.Putaway);
        if (availability is { Enabled: false })
            return new ContentControl();   // disabled by the terminal
        var button = TsdUx.Button(Strings.CellsStrings.PutawayReceived, "tsd-receipt-putaway", () =>
        {
            // The screen reads what was actually accepted — rejected
            // lines are excluded.
            var totals = TsdSessionClient.ParseTotals(
                ctx.Client.Session(ctx.Who, receiptSessionId)?.TotalsJson);
            // Keys starting with '?' are skipped, and quantities at or below 1e-9 count as zero,
            // so float leftovers never become putaway items.
            var items = totals.Where(kv => !kv.Key.StartsWith('?') && kv.Value > 1e-9)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            // When the session has no usable totals, fall back to summing non-rejected lines per
            // product, rounded to six places; products whose net delta is not positive are
            // dropped.
            if (items.Count == 0)   // totals not published yet: the accepted lines
                items = ctx.Client.Lines(ctx.Who, receiptSessionId)
                    .Where(l => l.ProductId is not null && l.State != "rejected")
                    .GroupBy(l => l.ProductId!, StringComparer.Ordinal)
                    .Select(g => (Gtin: g.Key, Qty: Cells.CellsMath.Round6(g.Sum(l => l.QtyDelta))))
                    .Where(x => x.Qty > 1e-9)
                    .ToDictionary(x => x.Gtin, x => x.Qty, StringComparer.Ordinal);
            // The handoff is a single static slot; opening the cells screen reads it, so it must
            // be set before the operation opens.
            Cells.CellsHandoff.Receipt = new Cells.CellsHandoff.ReceiptItems(
                receiptSessionId, items);
            open(TsdOperationKind.Putaway);
        }, ButtonKind.Primary);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Margin = new Thickness(16, 4, 16, 4);
        return button;
    }

    /// <summary>
    /// The stocktake link slot: opens the cell-by-cell count panel;
    /// empty when the module or the panel is off.
    /// </summary>
    private static object StocktakeCellsSlot(TsdOperationContext ctx)
    {
        var openPanel = ctx.OpenPanel;
        // The panel lookup hides the button if the panel registration is absent from the registry.
        if (openPanel is null || !ctx.Settings.CellsEnabled
            || ctx.Registry.Panel("cells-count") is null)
            return new ContentControl();
        var button = TsdUx.Button(Strings.CellsStrings.CountByCells, "tsd-stocktake-by-cells",
            () => openPanel("cells-count"), ButtonKind.Normal);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        var caption = TsdUx.Caption(Strings.CellsStrings.CountByCellsHint);
        caption.Margin = new Thickness(0, 4, 0, 12);
        return TsdUx.Column(0, button, caption);
    }
}
