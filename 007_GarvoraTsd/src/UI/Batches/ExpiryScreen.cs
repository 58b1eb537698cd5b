/*
 * Shows lots by how soon they expire and lets the operator pick lots for write-off. The layout is
 * built once in the constructor. Render then rebuilds the header, the list and the bottom bar from
 * the controller's state, both when the screen loads and on every Changed event. The controller
 * owns the filter, the scanned-product filter and the picks: chips, checkboxes and buttons call
 * into it, and the screen only reads it back. Scans are claimed from the hub while the screen is
 * loaded and released on unload.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Scan;
using Garvora.Tsd.Batches;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.UI.Controls;

namespace Garvora.Tsd.UI.Batches;

/// <summary>
/// The expiry overview: the lots by how soon they expire, filter chips, an optional scanned-product
/// filter, and the picked lots handed off to the write-off operation.
/// </summary>
public sealed class ExpiryScreen : UserControl
{
    /// <summary>
    /// Shared with callbacks: Render checks Online and the write-off button uses OpenOperation.
    /// </summary>
    private readonly TsdOperationContext _ctx;
    private readonly ExpiryController _c;
    /// <summary>
    /// These three regions are cleared and refilled by each Render; the camera border is toggled by
    /// its button instead.
    /// </summary>
    private readonly StackPanel _head = new() { Margin = new Thickness(16, 4, 16, 4) };
    private readonly StackPanel _list = new() { Margin = new Thickness(16, 0, 16, 8) };
    private readonly DockPanel _bottom = new() { LastChildFill = false, Margin = new Thickness(12) };
    private readonly Border _camera = new() { Margin = new Thickness(16, 0, 16, 0) };
    /// <summary>
    /// The scan claim held while loaded; null when no claim is held.
    /// </summary>
    private IDisposable? _claim;

    public ExpiryScreen(TsdOperationContext ctx)
    {
        _ctx = ctx;
        _c = ExpiryController.For(ctx);
        IsTabStop = false;
        AutomationProperties.SetAutomationId(this, "tsd-expiry");

        var top = new StackPanel();
        top.Children.Add(_camera);
        top.Children.Add(new ContentControl { Content = LookupUi.CodeInput(ctx), Margin = new Thickness(16, 0, 16, 0) });
        top.Children.Add(_head);

        // Top and bottom are docked and added first, so the scroll list, added last, fills the
        // space left between them because LastChildFill is true.
        var body = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_bottom, Dock.Bottom);
        body.Children.Add(top);
        body.Children.Add(_bottom);
        var scroll = LookupUi.Scroll(_list);
        AutomationProperties.SetAutomationId(scroll, "tsd-expiry-list");
        body.Children.Add(scroll);

        // Each tap toggles the camera: an empty border gets a new inline camera, and a filled one
        // is emptied.
        var cameraBtn = TsdUx.IconButton("\uE722", TsdShellStrings.Camera, "tsd-expiry-camera",
            () => _camera.Child = _camera.Child == null ? LookupUi.InlineCamera(ctx) : null);
        var back = TsdUx.IconButton("\uE72B", TsdShellStrings.Back, "tsd-expiry-back", ctx.Close);
        Content = new ScreenScaffold { Title = BatchesStrings.Title, Content = body, Actions = TsdUx.Row(cameraBtn, back) };

        // Controller changes redraw the screen through LookupUi.Ui, which scans also pass through.
        _c.Changed += () => LookupUi.Ui(this, Render);
        Loaded += (_, _) =>
        {
            // Because of ??=, a Loaded event without an Unloaded before it keeps the existing
            // claim and does not add a second one.
            _claim ??= ctx.Hub.Claim(e => LookupUi.Ui(this, () => _c.OnScan(e)));
            Render();
        };
        // Nulling the claim after disposing it lets the next Loaded claim again.
        Unloaded += (_, _) => { _claim?.Dispose(); _claim = null; };
    }

    /// <summary>
    /// An Expired row with DaysLeft -3 reads ExpiredAgo(3), while an Expired row at 0 or more reads
    /// plain Expired. Any urgency other than Expired or Today shows the day count.
    /// </summary>
    private static string WhenText(ExpiryRow r) => r.Urgency switch
    {
        LotUrgency.Expired => r.DaysLeft < 0 ? BatchesStrings.ExpiredAgo(-r.DaysLeft) : BatchesStrings.Expired,
        LotUrgency.Today => BatchesStrings.Today,
        _ => BatchesStrings.DaysLeft(r.DaysLeft),
    };

    /// <summary>
    /// Gives each urgency a pill tone; every urgency other than Expired and Today gets the third
    /// tone.
    /// </summary>
    private static uint Tone(LotUrgency u) => u switch
    {
        LotUrgency.Expired => 0xFFC62828u,
        LotUrgency.Today => 0xFFEF6C00u,
        _ => 0xFFF9A825u,
    };

    private void Render()
    {
        var c = _c.Counts;
        _head.Children.Clear();
        if (!_ctx.Online())
        {
            var offline = LookupUi.OfflineChip(BatchesStrings.OfflineCopy);
            AutomationProperties.SetAutomationId(offline, "tsd-expiry-offline");
            _head.Children.Add(offline);
        }

        _head.Children.Add(TsdUx.Wrap(
            TsdUx.Chip(BatchesStrings.FilterAll(c.Total), _c.Filter == ExpiryFilter.All, "tsd-expiry-filter-all",
                () => _c.SetFilter(ExpiryFilter.All)),
            TsdUx.Chip(BatchesStrings.FilterExpired(c.Expired), _c.Filter == ExpiryFilter.Expired, "tsd-expiry-filter-expired",
                () => _c.SetFilter(ExpiryFilter.Expired)),
            TsdUx.Chip(BatchesStrings.FilterToday(c.Today), _c.Filter == ExpiryFilter.Today, "tsd-expiry-filter-today",
                () => _c.SetFilter(ExpiryFilter.Today)),
            TsdUx.Chip(BatchesStrings.FilterSoon(c.Soon), _c.Filter == ExpiryFilter.Soon, "tsd-expiry-filter-soon",
                () => _c.SetFilter(ExpiryFilter.Soon))));
        // The caption shows the product's name, or its raw id when NameOf gives null.
        if (_c.ProductFilter is { } pid)
            _head.Children.Add(TsdUx.Split(
                TsdUx.Caption(BatchesStrings.ScanFilter(_c.NameOf(pid) ?? pid)),
                LookupUi.TextButton(BatchesStrings.ShowAll, "tsd-expiry-show-all", _c.ShowAll)));
        if (!_c.WriteoffAllowed)
        {
            var noWriteoff = TsdUx.Caption(BatchesStrings.WriteOffUnavailable);
            AutomationProperties.SetAutomationId(noWriteoff, "tsd-expiry-no-writeoff");
            _head.Children.Add(noWriteoff);
        }

        _list.Children.Clear();
        var rows = _c.Shown;
        // The empty notice and the row loop are exclusive in effect: zero rows means the loop adds
        // nothing.
        if (rows.Count == 0)
        {
            var empty = TsdUx.Muted(BatchesStrings.Empty);
            AutomationProperties.SetAutomationId(empty, "tsd-expiry-empty");
            empty.Margin = new Thickness(0, 16, 0, 0);
            _list.Children.Add(empty);
        }

        foreach (var row in rows)
        {
            // Checked and enabled states come from the controller. A click only calls Toggle, so
            // the box shows the controller's state on the next Render.
            var check = new CheckBox { IsChecked = _c.IsChecked(row), IsEnabled = _c.CanCheck(row),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            AutomationProperties.SetAutomationId(check, "tsd-expiry-check-" + row.Lot.Id);
            AutomationProperties.SetName(check, row.ProductName);
            check.Click += (_, _) => _c.Toggle(row);

            var lines = TsdUx.Column(2, TsdUx.Text(row.ProductName, "Garvora.Text.Body", null, bold: true),
                TsdUx.Caption(BatchesStrings.LotLine(row.Lot.LotCode ?? BatchesStrings.NoLotNumber, BatchesScreens.ShortDate(row.LastDay))));
            if (row.Lot.State == "on_hold") lines.Children.Add(TsdUx.Caption(BatchesStrings.OnHold));
            var when = row.Lot.Qty is { } q ? TsdUx.Caption(LookupUi.Qty(q, row.Lot.Unit ?? "")) : null;
            var trail = TsdUx.Column(2, TsdUx.Pill(WhenText(row), Tone(row.Urgency)));
            if (when is not null) trail.Children.Add(when);

            // Check docks left and the urgency trail docks right; the text column, added last,
            // fills the middle.
            var line = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            DockPanel.SetDock(check, Dock.Left);
            DockPanel.SetDock(trail, Dock.Right);
            line.Children.Add(check);
            line.Children.Add(trail);
            line.Children.Add(lines);
            _list.Children.Add(TsdUx.Group("tsd-expiry-row-" + row.Lot.Id, line, row.ProductName));
            _list.Children.Add(TsdUx.Divider());
        }

        _bottom.Children.Clear();
        var selectExpired = TsdUx.Button(BatchesStrings.SelectExpired, "tsd-expiry-select-expired", _c.SelectExpired,
            enabled: _c.CanSelectExpired);
        var picks = _c.Picks.Count;
        // Enabled only when write-off is allowed and at least one lot is picked. The operation
        // opens only if HandOff returns true, and nothing opens when OpenOperation is null.
        var writeoff = TsdUx.Button(BatchesStrings.WriteOffSelected(picks), "tsd-expiry-writeoff",
            () => { if (_c.HandOff()) _ctx.OpenOperation?.Invoke(TsdOperationKind.Writeoff); },
            ButtonKind.Primary, _c.WriteoffAllowed && picks > 0);
        DockPanel.SetDock(selectExpired, Dock.Left);
        DockPanel.SetDock(writeoff, Dock.Right);
        _bottom.Children.Add(selectExpired);
        _bottom.Children.Add(writeoff);
    }
}
