/*
 * Turns a ProductCard into a bordered, read-only column of text built top-down in one pass: name,
 * price, offline chip, flags, one group per warehouse, then lots, cells and barcodes. The stock
 * heading is always added, while the lots, cells and barcodes sections appear only when their
 * lists are non-empty. A card with OfflineAtMs set gets a danger chip stamped with the cached
 * time, and its stock lines show on-hand only. Build keeps no state, so a changed card needs a new
 * call.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Tsd.Lookup;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Lookup;

/// <summary>The product card: header, price, flags, per-warehouse stock with the current one marked, lots,
/// cells, barcodes.</summary>
internal static class ProductCardView
{
    public static UIElement Build(ProductCard c)
    {
        var col = new StackPanel();
        col.Children.Add(TsdUx.Text(c.Name, "Garvora.Text.Title", bold: true));
        // For example, price 12.5 with currency "EUR" gives "<Price>: 12.50 EUR". With no currency
        // there is no trailing space, and a null price shows NoPrice.
        var price = TsdUx.Text(c.Price is { } p ? Strings.LookupStrings.Price + ": " + LookupUi.Money(p) + (c.Currency is null ? "" : " " + c.Currency) : Strings.LookupStrings.NoPrice,
            "Garvora.Text.Headline");
        AutomationProperties.SetAutomationId(price, "tsd-lookup-price");
        // The automation name copies the price text built above.
        AutomationProperties.SetName(price, price.Text);
        col.Children.Add(price);

        if (c.OfflineAtMs is { } at)
        {
            col.Children.Add(new StatusChip
            {
                Label = Strings.LookupStrings.OfflineCard(LookupUi.DateTimeShort(at)),
                Tone = StatusTone.Danger,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
            });
            col.Children.Add(TsdUx.Caption(Strings.LookupStrings.OfflineHint));
        }

        // Marking and Alcohol share one flag line; both set still give a single line.
        if (c.Marking || c.Alcohol)
        {
            col.Children.Add(TsdUx.Text("• " + Strings.LookupStrings.FlagMarking, "Garvora.Text.Body"));
        }

        if (c.Weighted)
        {
            col.Children.Add(TsdUx.Text("• " + Strings.LookupStrings.FlagWeighted, "Garvora.Text.Body"));
        }

        if (c.ShelfLife)
        {
            col.Children.Add(TsdUx.Text("• " + Strings.LookupStrings.FlagShelfLife, "Garvora.Text.Body"));
        }

        Section(col, Strings.LookupStrings.StockTitle);
        foreach (WarehouseStock s in c.Stock)
        {
            var line = new StackPanel { Margin = new System.Windows.Thickness(0, 4, 0, 4) };
            // Name falls back to WhId, and the current warehouse is bold with a suffix.
            line.Children.Add(TsdUx.Text((s.Name ?? s.WhId) + (s.Current ? " · " + Strings.LookupStrings.ThisWarehouse : ""),
                "Garvora.Text.Body", bold: s.Current));
            string unit = LookupUi.UnitLabel(c.Unit);
            // Online, a stock of 5, 2 and 3 gives "<OnHand> 5 <unit> · <Reserved> 2 · <Available>
            // 3", with only on-hand carrying the unit. Offline, the line stops after on-hand.
            line.Children.Add(TsdUx.Text($"{Strings.LookupStrings.OnHand} {LookupUi.Qty(s.Qty, unit)}" + (c.OfflineAtMs is null
                ? $" · {Strings.LookupStrings.Reserved} {LookupUi.Qty(s.Reserved, "")} · {Strings.LookupStrings.Available} {LookupUi.Qty(s.Available, "")}"
                : ""), "Garvora.Text.Body"));
            // Automation ids are distinct only as long as the WhIds are.
            col.Children.Add(TsdUx.Group("tsd-lookup-stock-" + s.WhId, line, s.Name ?? s.WhId));
        }

        if (c.Lots.Count > 0)
        {
            Section(col, Strings.LookupStrings.LotsTitle);
            foreach (LotInfo l in c.Lots)
            {
                // A missing lot code or expiry gets a placeholder and a missing quantity shows
                // "—". The lot's unit falls back to the card's unit.
                col.Children.Add(TsdUx.Text(Strings.LookupStrings.LotRow(
                    l.LotCode ?? Strings.LookupStrings.NoLotNumber,
                    l.Expiry ?? Strings.LookupStrings.NoExpiry,
                    l.Qty is { } q ? LookupUi.Qty(q, LookupUi.UnitLabel(l.Unit ?? c.Unit)) : "—"), "Garvora.Text.Body"));
            }
        }

        if (c.Cells.Count > 0)
        {
            Section(col, Strings.LookupStrings.CellsTitle);
            // One comma-joined line: each cell code, followed by its quantity in parentheses when
            // it has one.
            col.Children.Add(TsdUx.Text(string.Join(", ", c.Cells.Select(x => x.Code + (x.Qty is { } q ? " (" + LookupUi.Qty(q, "") + ")" : ""))),
                "Garvora.Text.Body"));
        }

        if (c.Barcodes.Count > 0)
        {
            Section(col, Strings.LookupStrings.BarcodesTitle);
            col.Children.Add(TsdUx.Caption(string.Join(", ", c.Barcodes)));
        }

        var frame = new Border
        {
            Child = col,
            CornerRadius = new System.Windows.CornerRadius(10),
            Padding = new System.Windows.Thickness(16),
            BorderThickness = new System.Windows.Thickness(1),
            Margin = new System.Windows.Thickness(0, 0, 0, 12),
        };
        // Resource references are dynamic, so the frame follows brush changes at runtime.
        frame.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        frame.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return TsdUx.Group("tsd-lookup-card", frame, c.Name);
    }

    private static void Section(StackPanel col, string title)
    {
        // Each section is a title with 10 top margin followed by a divider.
        TextBlock s = TsdUx.Section(title);
        s.Margin = new System.Windows.Thickness(0, 10, 0, 0);
        col.Children.Add(s);
        col.Children.Add(TsdUx.Divider());
    }
}
