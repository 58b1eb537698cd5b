/*
 * Two lookup screens share one pattern: a price check that shows product cards for one scanned
 * code, and a collect list of scanned codes with quantities. Each screen builds a controller from
 * LookupEnv.For and hands the same instance to LookupScreenBase and its own field. Scans go to the
 * controller, and RenderMain redraws the banners, message and results from the controller's
 * Notice, Result or State, Unknown and pending properties. Unknown codes get an UnknownPanelView
 * wired to the controller's create, attach and discard calls. Collect also exports CSV and turns
 * the list into a session through a kind-picking dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Garvora.Scan;
using Microsoft.Win32;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.Tsd.Lookup;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;

namespace Garvora.Tsd.UI.Lookup;

/// <summary>Price check — scan one code, show its cards.</summary>
public sealed class PriceCheckScreen : LookupScreenBase
{
    /// <summary>
    /// The same controller instance the base class receives, so screen and base read one shared
    /// state.
    /// </summary>
    private readonly PriceCheckController _c;

    private readonly StackPanel _banners = new();
    private readonly TextBlock _message =
        LookupUi.Colored("", 0xFF16A34Au, "tsd-lookup-message");
    private readonly StackPanel _results = new();

    private UnknownPanelModel? _shownUnknown;
    private UIElement? _unknownView;

    /// <summary>
    /// Creates the controller here and chains to the private constructor, so one object can be
    /// passed both to base and to _c.
    /// </summary>
    public PriceCheckScreen(TsdOperationContext ctx)
        : this(ctx, new PriceCheckController(LookupEnv.For(ctx, null, null))) { }

    private PriceCheckScreen(TsdOperationContext ctx, PriceCheckController c)
        : base(ctx, c) => _c = c;

    /// <summary>
    /// Starts the asynchronous lookup without awaiting it, so the scan handler returns immediately.
    /// </summary>
    private protected override void OnScan(ScanEvent e) => _ = _c.OnScanAsync(e);

    private protected override UIElement BuildMain()
    {
        var area = new StackPanel { Margin = new Thickness(16, 8, 16, 0) };
        area.Children.Add(_banners);
        area.Children.Add(CameraHolder);
        area.Children.Add(LookupUi.CodeInput(Ctx));
        area.Children.Add(_message);

        // LastChildFill makes the scrolled results, added last, take all space left under the
        // top-docked input area.
        var body = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(area, Dock.Top);
        body.Children.Add(area);

        _results.Margin = new Thickness(16);
        body.Children.Add(LookupUi.Scroll(_results));

        return LookupUi.Scaffold(LookupUi.OpTitle(Ctx.Kind), Ctx.Close, body, CameraToggle());
    }

    private protected override void RenderMain()
    {
        // Banners are rebuilt from scratch on every render: the offline chip, then a pending chip
        // only when PendingChip returns one.
        _banners.Children.Clear();
        if (!Env.Online()) _banners.Children.Add(LookupUi.OfflineChip(TsdShellStrings.Offline));
        var pending = PendingChip(_c.PickPending);
        if (pending is not null) _banners.Children.Add(pending);

        SetMessage(_message, _c.Notice);

        // While a lookup is in flight, only the placeholder is shown and the result switch is
        // skipped.
        if (_c.Loading != null)
        {
            _results.Children.Clear();
            _results.Children.Add(TsdUx.Muted(LookupStrings.Looking));
            return;
        }

        var unknown = _c.Unknown;
        // Skips the rebuild when the very same Unknown model is already the single child. The
        // existing UnknownPanelView is then kept rather than recreated, and a new model object
        // from the controller forces a fresh view.
        if (unknown is not null && ReferenceEquals(unknown, _shownUnknown)
            && _results.Children.Count == 1 && ReferenceEquals(_results.Children[0], _unknownView))
            return;

        _results.Children.Clear();
        // Cleared so the shortcut above only matches after the Unknown branch below sets it again.
        _shownUnknown = null;
        switch (_c.Result)
        {
            case null:
                _results.Children.Add(TsdUx.Muted(LookupStrings.ScanPrompt));
                break;
            case CheckResult.Found found:
                foreach (var card in found.Cards) _results.Children.Add(ProductCardView.Build(card));
                break;
            // An Unknown result with no Unknown model matches no case, leaving the results area
            // empty.
            case CheckResult.Unknown u when unknown is not null:
                _shownUnknown = unknown;
                // The three callbacks act on the code carried by the result; the create callback
                // forwards the view's argument h unchanged.
                _unknownView = new UnknownPanelView(unknown, Env,
                    h => _c.OpenCreate(u.Code, h),
                    () => _c.OpenAttach(u.Code),
                    () => _c.Discard(u.Code));
                _results.Children.Add(_unknownView);
                break;
            case CheckResult.NotProduct:
                // Non-product, invalid scan and failed lookup all render as a single line in the
                // error colour.
                _results.Children.Add(LookupUi.Colored(TsdShellStrings.NotProductCode, 0xFFDC2626u));
                break;
            case CheckResult.Invalid:
                _results.Children.Add(LookupUi.Colored(TsdShellStrings.BadScan, 0xFFDC2626u));
                break;
            case CheckResult.Failed f:
                _results.Children.Add(LookupUi.Colored(LookupStrings.LookupFailed(f.Reason), 0xFFDC2626u));
                break;
        }
    }
}

/// <summary>Collect — a persisted set of scanned items with quantities.</summary>
public sealed class CollectScreen : LookupScreenBase
{
    private readonly CollectController _c;

    private readonly StackPanel _banners = new();
    private readonly TextBlock _message =
        LookupUi.Colored("", 0xFF16A34Au, "tsd-lookup-message");
    private readonly TextBlock _count = TsdUx.Text("", "Garvora.Text.Body", bold: true);
    private readonly StackPanel _rows = new();
    /// <summary>
    /// These stay null until BuildMain runs, which is why RenderMain checks each before enabling
    /// it.
    /// </summary>
    private Button? _clear, _csv, _toSession;

    private UnknownPanelModel? _shownUnknown;
    private UIElement? _unknownView;

    public CollectScreen(TsdOperationContext ctx)
        : this(ctx, new CollectController(LookupEnv.For(ctx, null, null))) { }

    private CollectScreen(TsdOperationContext ctx, CollectController c)
        : base(ctx, c)
    {
        _c = c;
        AutomationProperties.SetAutomationId(_count, "tsd-collect-count");
    }

    private protected override void OnScan(ScanEvent e) => _c.OnScan(e);

    /// <summary>
    /// Unlike the price check, collect shows an unknown code as an overlay. It returns null when
    /// there is none and reuses the cached view while the controller still holds the same model.
    /// </summary>
    private protected override UIElement? Overlay()
    {
        var unknown = _c.Unknown;
        if (unknown is null) return null;
        if (ReferenceEquals(unknown, _shownUnknown) && _unknownView is not null) return _unknownView;

        _shownUnknown = unknown;
        // Handlers capture the code from the model's Result, and closing the surrounding scaffold
        // calls CloseUnknown.
        var panel = new UnknownPanelView(unknown, Env,
            h => _c.OpenCreate(unknown.Result.Code, h),
            () => _c.OpenAttach(unknown.Result.Code),
            () => _c.Discard(unknown.Result.Code))
        { Margin = new Thickness(16) };
        _unknownView = LookupUi.Scaffold(LookupStrings.SortOut, _c.CloseUnknown, panel);
        return _unknownView;
    }

    private protected override UIElement BuildMain()
    {
        var area = new StackPanel { Margin = new Thickness(16, 8, 16, 0) };
        area.Children.Add(_banners);
        area.Children.Add(CameraHolder);
        area.Children.Add(LookupUi.CodeInput(Ctx));
        area.Children.Add(_message);
        _count.Margin = new Thickness(0, 6, 0, 6);
        area.Children.Add(_count);
        area.Children.Add(TsdUx.Divider());

        // The clear button only runs ClearAsync, which asks for confirmation before emptying the
        // list.
        _clear = LookupUi.TextButton(LookupStrings.ClearList, null, async () => await ClearAsync());
        _csv = TsdUx.Button(LookupStrings.ExportCsv, "tsd-collect-csv", ExportCsv);
        _toSession = TsdUx.Button(LookupStrings.ToSession, "tsd-collect-to-session", async () => await PickKindAsync(), ButtonKind.Primary);
        _csv.Margin = new Thickness(8, 0, 8, 0);
        var actions = TsdUx.Row(_csv, _toSession);
        var footer = TsdUx.Split(_clear, actions);
        footer.Margin = new Thickness(12);
        _clear.HorizontalAlignment = HorizontalAlignment.Left;

        var body = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(area, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(area);
        body.Children.Add(footer);

        _rows.Margin = new Thickness(12, 0, 12, 0);
        body.Children.Add(LookupUi.Scroll(_rows));

        return LookupUi.Scaffold(LookupUi.OpTitle(Ctx.Kind), Ctx.Close, body, CameraToggle());
    }

    private protected override void RenderMain()
    {
        var state = _c.State;
        _banners.Children.Clear();
        if (!Env.Online()) _banners.Children.Add(LookupUi.OfflineChip(TsdShellStrings.Offline));
        // Here a pending code opens the unknown panel with true, while tapping an unknown row
        // passes false.
        var pending = PendingChip(code =>
        {
            _c.OpenUnknown(code, true);
        });
        if (pending is not null)
        {
            _banners.Children.Add(pending);
        }

        SetMessage(_message, _c.Notice);

        // The heading combines the number of distinct entries with the total units, formatted by
        // QtyText.
        _count.Text = LookupStrings.CollectCount(state.Entries.Count, CollectState.QtyText(state.Units));
        // The automation name is reset on every render so assistive tools read the current count.
        AutomationProperties.SetName(_count, _count.Text);

        _rows.Children.Clear();
        if (state.Entries.Count == 0) _rows.Children.Add(TsdUx.Muted(LookupStrings.CollectHint));

        foreach (var entry in state.Entries)
        {
            // Copied into a local so each row's handlers act on that row's code.
            var code = entry.Code;
            var label = new StackPanel();
            label.Children.Add(TsdUx.Text(entry.Name ?? entry.Code, "Garvora.Text.Body"));
            label.Children.Add(entry.Unknown
                ? LookupUi.Colored($"{entry.Code} · {LookupStrings.NotInCatalog}", 0xFFD97706u)
                : TsdUx.Caption(entry.Code));

            // An unknown code is actionable: tap the row to sort it out — catalogue
            // it, or link it to a product — without a re-scan.
            UIElement row = label;
            // Only entries flagged Unknown become tappable cards; known entries stay a plain
            // label.
            if (entry.Unknown)
                row = TsdUx.CardButton(label, null, entry.Code, () => _c.OpenUnknown(code, false));

            var qty = TsdUx.Text(CollectState.QtyText(entry.Qty), "Garvora.Text.Body", bold: true);
            qty.VerticalAlignment = VerticalAlignment.Center;
            qty.Margin = new Thickness(6, 0, 6, 0);
            AutomationProperties.SetAutomationId(qty, "tsd-collect-qty-" + entry.Code);
            AutomationProperties.SetName(qty, qty.Text);
            var tiles = TsdUx.Row(
                TsdUx.IconButton("\uE738", LookupStrings.Remove, null, () => _c.Decrement(code)),
                qty,
                TsdUx.IconButton("\uE710", TsdShellStrings.Add, null, () => _c.Increment(code)),
                TsdUx.IconButton("\uE74D", LookupStrings.Remove, null, () => _c.Remove(code)));

            var rowGrid = TsdUx.Split(row, tiles);
            rowGrid.Margin = new Thickness(0, 4, 0, 4);
            _rows.Children.Add(TsdUx.Group("tsd-collect-row-" + entry.Code, rowGrid, entry.Name ?? entry.Code));
            _rows.Children.Add(TsdUx.Divider());
        }

        // Clear, export and to-session are disabled whenever the list is empty.
        var has = state.Entries.Count > 0;
        if (_clear is not null) _clear.IsEnabled = has;
        if (_csv is not null) _csv.IsEnabled = has;
        if (_toSession is not null) _toSession.IsEnabled = has;
    }

    private async Task ClearAsync()
    {
        // ClearList runs only when the confirm dialog returns true; cancelling leaves the list
        // intact.
        if (await GarvoraDialogs.ConfirmIrreversibleAsync(this, LookupStrings.ClearList,
                LookupStrings.ClearConfirm, TsdShellStrings.Yes))
            _c.ClearList();
    }

    /// <summary>
    /// A cancelled save dialog exits without writing. The CSV text from State.ToCsv is written with
    /// a UTF-8 byte order mark.
    /// </summary>
    private void ExportCsv()
    {
        var dlg = new SaveFileDialog
        {
            FileName = LookupStrings.CsvTitle + ".csv",
            Filter = "CSV|*.csv",
            DefaultExt = ".csv",
        };
        if (dlg.ShowDialog() != true) return;
        try { System.IO.File.WriteAllText(dlg.FileName, _c.State.ToCsv(), new System.Text.UTF8Encoding(true)); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { _ = GarvoraDialogs.AlertAsync(this, LookupStrings.ExportCsv, ex.Message); }
    }

    /// <summary>
    /// Builds a dialog with one button per kind the controller offers, with Cancel as the only
    /// built-in button. With no kinds available, only Cancel appears.
    /// </summary>
    private async Task PickKindAsync()
    {
        var panel = new StackPanel();
        var dialog = new GarvoraDialog
        {
            Title = LookupStrings.ToSessionTitle,
            Content = panel,
            ShowSecondary = false,
            PrimaryText = LookupStrings.Cancel,
        };
        foreach (var kind in _c.AvailableSessionKinds())
        {
            var k = kind;
            var b = TsdUx.Button(LookupUi.OpTitle(kind), "tsd-collect-kind-" + TsdOperationKinds.Wire(kind),
                async () => { dialog.RequestClose(false); await ToSessionAsync(k); });
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(b);
        }

        await GarvoraDialogs.ShowAsync(this, dialog);
    }

    /// <summary>
    /// The session opens only after the controller returns an id. Journal-write and argument errors
    /// show an alert instead, and no session is opened.
    /// </summary>
    private async Task ToSessionAsync(TsdOperationKind kind)
    {
        try
        {
            var id = await _c.ToSessionAsync(Ctx.Client, Ctx.Who, kind);
            Ctx.OpenSession(kind, id);
        }
        catch (Exception ex) when (ex is Garvora.Sync.JournalWriteException or ArgumentException)
        { await GarvoraDialogs.AlertAsync(this, LookupStrings.ToSession, ex.Message); }
    }
}
