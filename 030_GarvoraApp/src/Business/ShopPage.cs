/*
 * Builds the till page over ShopController. The scan field and the product tiles add items to the
 * cart, and the cart buttons change the selected line or check out. Each Changed event redraws the
 * cart lines and total, and it rebuilds the tiles only when the tile list changes. Fixed-scanner
 * mode, stored in ShopScannerPrefs, pulls the focus back to the scan field whenever it leaves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.Business.Data;
using Garvora.Business.Shop;

namespace Garvora.App.Business;

/// <summary>The shop route, the till (<see cref="ShopController"/>): the location's product tiles and scanned
/// barcodes into the cart, quantities changed or lines removed, and the sale checked out in cash or by card. In
/// fixed-scanner mode (<see cref="ShopScannerPrefs"/>) the scan field keeps the focus.</summary>
internal sealed class ShopPage : DockPanel
{
    public ShopPage(BusinessEnv env, ShopController shop, ShopScannerPrefs scanner)
    {
        Margin = new Thickness(16);
        var scan = RoutePage.Field(200);
        var status = RoutePage.Label();
        var fixedMode = new CheckBox { Content = "Fixed scanner", IsChecked = scanner.FixedMode, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        fixedMode.Click += (_, _) => scanner.FixedMode = fixedMode.IsChecked == true;
        scan.KeyDown += (_, e) =>
        {
            // A scan is read only on Enter, and the field is cleared after each scan whatever the
            // outcome.
            if (e.Key != Key.Enter) return;
            // Any outcome other than added or not found is reported as a weighed-item code.
            status.Text = shop.OnScan(scan.Text) switch
            {
                ScanOutcome.Added a => "Added " + a.Name,
                ScanOutcome.NotFound n => "Not found: " + n.Code,
                _ => "Weighed-item codes are not sold here",
            };
            scan.Text = "";
        };
        // Focus is requested through the dispatcher, so it runs after the current focus change
        // completes.
        scan.LostKeyboardFocus += (_, _) => { if (scanner.FixedMode) scan.Dispatcher.BeginInvoke(() => scan.Focus()); };
        RoutePage.Bar(this, RoutePage.LocationPicker(env, l => shop.StartAsync(l.Id, l.S3Prefix)), RoutePage.Label("Scan"), scan, fixedMode, status);
        var lines = new ListBox { Height = 220 };
        CartLine? Selected() => (lines.SelectedItem as ListBoxItem)?.Tag as CartLine;
        var total = RoutePage.Label();
        async Task Checkout(string method) =>
            status.Text = await shop.CheckoutAsync(method) is { } r ? r.Success ? "Sold" : $"Failed: {r.Error}" : "";
        // The quantity buttons step the selected line by one. All the line buttons act on its item
        // id and do nothing when no line is selected.
        var cart = new StackPanel
        {
            Width = 340, Margin = new Thickness(12, 0, 0, 0),
            Children =
            {
                lines,
                RoutePage.Row(RoutePage.Act("+", () => { if (Selected() is { } l) shop.ChangeQty(l.ItemId, 1); }),
                    RoutePage.Act("−", () => { if (Selected() is { } l) shop.ChangeQty(l.ItemId, -1); }),
                    RoutePage.Act("Remove", () => { if (Selected() is { } l) shop.RemoveLine(l.ItemId); }), RoutePage.Act("Clear", shop.Clear)),
                total,
                RoutePage.Row(RoutePage.Act("Cash", () => Checkout("cash")), RoutePage.Act("Card", () => Checkout("card"))),
            },
        };
        DockPanel.SetDock(cart, Dock.Right);
        Children.Add(cart);
        var tiles = new WrapPanel();
        Children.Add(new ScrollViewer { Content = tiles });
        IReadOnlyList<ShopItem>? shown = null;
        void Render()
        {
            var ui = shop.Ui;
            // Tiles are rebuilt only when the controller hands over a new list, so ordinary cart
            // changes keep the existing buttons.
            if (!ReferenceEquals(shown, ui.Tiles))
            {
                shown = ui.Tiles;
                tiles.Children.Clear();
                foreach (var item in ui.Tiles)
                {
                    var tile = new Button { Content = $"{item.Name}\n{item.Price:0.00}", Width = 120, Height = 64, Margin = new Thickness(0, 0, 8, 8) };
                    tile.Click += (_, _) => shop.AddTile(item);
                    tiles.Children.Add(tile);
                }
            }
            // Lines are keyed by item id in Fill.
            RoutePage.Fill(lines, ui.Lines.Select(l => new ListBoxItem { Tag = l, Content = $"{l.Name} × {l.Qty} = {l.LineTotal:0.00}" }),
                l => ((CartLine)l).ItemId);
            total.Text = $"Total {ui.Total:0.00}";
            // The cart is disabled while a checkout is submitting, so its buttons cannot start a
            // second sale.
            cart.IsEnabled = !ui.Submitting;
        }
        shop.Changed += _ => this.OnUi(Render);
        // On load, fixed mode puts the focus in the scan field.
        Loaded += (_, _) => { if (scanner.FixedMode) scan.Focus(); };
    }
}
