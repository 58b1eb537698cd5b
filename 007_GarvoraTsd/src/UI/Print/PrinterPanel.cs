/*
 * Builds the label-printing screen as one WPF user control, and Render throws away and rebuilds
 * its whole content column on every state change. Changes to the print setup, the job queue, the
 * bridge pairing state and scanner events (claimed from the hub only while the control is loaded)
 * all lead back to Render, mostly through QueueRender, which merges bursts of notifications into
 * one dispatched pass. The text fields, camera host, pair-status view and bridge suggestions are
 * created once and moved into each new tree, so each rebuild detaches them first and restores
 * focus and caret afterwards. Printer and label choices are written through
 * PrintRuntime.Setup.Update, whose Changed event triggers the next render. Printing, network
 * scanning, preview drawing and bridge lookup run asynchronously and re-render when they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.Device.UI;
using Garvora.Print;
using Garvora.Print.Bridge;
using Garvora.Print.Driver;
using Garvora.Print.Label;
using Garvora.Print.Queue;
using Garvora.Print.Render;
using Garvora.Print.Windows;
using Garvora.Scan;
using Garvora.Scan.Camera;
using Garvora.Scan.Windows.Camera;
using Garvora.Print.Transport;
using Garvora.Tsd;
using Garvora.Tsd.Print;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Print;

/// <summary>Print screen: destination tiles, printer discovery, one pairing flow,
///          queue.</summary>
public sealed class PrinterPanel : UserControl
{
    /// <summary>
    /// Six tags handed to the shared LanPairStatus view in the constructor. The field is static, so
    /// every panel instance uses the same tags.
    /// </summary>
    static readonly LanPairIds PrintBridgeIds = new(
        LanPairIds.Tag("tsd-print-bridge-fp"),
        LanPairIds.Tag("tsd-print-bridge-fp-match"),
        LanPairIds.Tag("tsd-print-bridge-fp-differ"),
        LanPairIds.Tag("tsd-print-bridge-error"),
        LanPairIds.Tag("tsd-print-bridge-cert-changed"),
        LanPairIds.Tag("tsd-print-bridge-repair"));

    /// <summary>
    /// The operation context supplies the scanner hub, code resolution, feedback, warehouse
    /// metadata, the runtime's HTTP and auth, and the Close used by the back button.
    /// </summary>
    readonly TsdOperationContext _ctx;
    readonly PrintRuntime _rt;
    /// <summary>
    /// The only child column of the scroll viewer, emptied and refilled on each Render.
    /// </summary>
    readonly StackPanel _col;
    /// <summary>
    /// These boxes live as long as the panel, so typed text survives re-renders. They are placed
    /// into a new parent on each pass.
    /// </summary>
    readonly TextBox _netHost, _netPort, _bridgeHost, _bridgePin;
    /// <summary>
    /// Hosts the camera scanner when it is switched on. It is always placed in the print card, even
    /// when it is empty.
    /// </summary>
    readonly ContentControl _camera;
    readonly LanPairStatus _pairStatus;
    readonly LanBridgeSuggestions _bridges;
    /// <summary>
    /// Created on first use and shared by every panel instance because it is static. It is only
    /// used when the runtime has no HttpClient of its own.
    /// </summary>
    static readonly Lazy<System.Net.Http.HttpClient> BridgeHttp = new(() => new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) });
    /// <summary>
    /// Accumulates network-discovery results across scans for the panel's lifetime. Render never
    /// clears it.
    /// </summary>
    readonly List<FoundPrinter> _found = new();
    /// <summary>
    /// Drives the once-per-second refresh of the retry countdowns in the queue card.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    TsdProduct? _product;
    /// <summary>
    /// The last scanned code that matched nothing. It is cleared whenever a product scan succeeds.
    /// </summary>
    string? _unknown;
    /// <summary>
    /// The copy count shown between the minus and plus buttons. It is captured at the moment Print
    /// is pressed.
    /// </summary>
    int _copies = 1;
    (string Text, bool Error)? _message;
    bool _netScanning;
    bool _netNone;
    /// <summary>
    /// Set by the pair-status re-pair callback so the pairing form shows again for a bridge that is
    /// already paired. OnSetup and Unpair clear it.
    /// </summary>
    bool _repairing;
    /// <summary>
    /// True while a dispatched Render is pending. It lets QueueRender merge repeated notifications
    /// into one rebuild.
    /// </summary>
    bool _queued;
    /// <summary>
    /// The scan-hub claim held between Loaded and Unloaded. Disposing it releases the claim.
    /// </summary>
    IDisposable? _claim;
    /// <summary>
    /// These references point at the buttons of the current render so UpdateEnabled can toggle them
    /// without a rebuild. They are null when their section isn't shown.
    /// </summary>
    Button? _netAdd, _pairGo;

    public PrinterPanel(TsdOperationContext ctx, PrintRuntime rt)
    {
        _ctx = ctx; _rt = rt;
        _col = new StackPanel { Margin = new Thickness(16, 8, 16, 24) };
        _netHost = Field("tsd-print-net-host", PrintStrings.Host);
        _netPort = Field("tsd-print-net-port", PrintStrings.Port, 96);
        _bridgeHost = Field("tsd-print-bridge-host", PrintStrings.BridgeHost);
        _bridgePin = Field("tsd-print-bridge-pin", PrintStrings.Pin);
        // The network port field starts at 9100. Filter then keeps it to at most five ASCII
        // digits.
        _netPort.Text = "9100";
        // Filter rewrites the text, which raises TextChanged again. On that second pass the text
        // is already clean and Filter returns early, which stops the loop.
        _netPort.TextChanged += (_, _) => Filter(_netPort, char.IsAsciiDigit, 5);
        // The PIN keeps at most eight digits. UpdateEnabled and PcQueueSection require at least
        // four before pairing can start.
        _bridgePin.TextChanged += (_, _) => Filter(_bridgePin, char.IsAsciiDigit, 8);
        // Prefills the bridge-host field as host:port from an existing pairing. Without one the
        // field is left empty.
        _bridgeHost.Text = rt.Setup.State.Bridge is { } b ? $"{b.Host}:{b.Port}" : "";
        foreach (var f in new[] { _netHost, _netPort, _bridgeHost, _bridgePin })
        {
            // Reports text-entry state to the context on every focus change of each field.
            f.GotKeyboardFocus += (_, _) => ctx.SetTextInputActive(true);
            f.LostKeyboardFocus += (_, _) => ctx.SetTextInputActive(false);
            // Only the enabled state of the connect buttons follows typing. A full Render here
            // would pull the field out from under the caret.
            f.TextChanged += (_, _) => UpdateEnabled();
        }
        // The confirm callback passes the operator's fingerprint answer to the runtime. The
        // re-pair callback sets _repairing and queues a render, which brings the pairing form back
        // in PcQueueSection.
        _pairStatus = new LanPairStatus(PrintBridgeIds,
            ok => _rt.BridgePair.Confirm(ok),
            () => { _repairing = true; QueueRender(); });
        // The bridges paired to the signed-in user, offered for the bridge-host field.
        _bridges = new LanBridgeSuggestions("tsd-print", b => _bridgeHost.Text = b.Host);
        // Not focusable, so keyboard focus goes to the scanner view inside it rather than to the
        // host.
        _camera = new ContentControl { Focusable = false };
        var head = TsdUx.IconButton("\uE72B", TsdShellStrings.Back, "tsd-print-back", ctx.Close);
        Content = TsdUx.Group("tsd-print-panel", new ScreenScaffold
        {
            Title = PrintStrings.Title,
            Actions = TsdUx.Row(head),
            Content = new ScrollViewer { Content = _col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        }, PrintStrings.Title);
        // Re-renders only while some queued job has its next attempt still in the future, so the
        // RetryIn countdown text moves. An idle queue causes no rebuilds.
        _tick.Tick += (_, _) =>
        {
            // NextAttemptAt is compared against Now(), which is Unix milliseconds.
            if (_rt.Queue.Jobs.Any(j => j.Status == JobStatus.Queued && j.NextAttemptAt > Now()))
                QueueRender();
        };
        // Subscriptions are taken on Loaded and dropped on Unloaded, so a panel that leaves the
        // visual tree stops reacting to runtime events and scans.
        Loaded += (_, _) =>
        {
            // ??= keeps a second Loaded from claiming the hub twice while a claim is still held.
            _claim ??= _ctx.Hub.Claim(OnScan);
            _rt.Setup.Changed += OnSetup;
            _rt.Queue.Changed += OnJobs;
            _rt.BridgePair.StateChanged += OnPair;
            // Kicks the queue when the screen opens, then starts the countdown timer and the
            // bridge lookup before drawing.
            _rt.Queue.Kick();
            _tick.Start();
            // Fire-and-forget: the suggestions fill in whenever the server answers.
            _ = SuggestBridgesAsync();
            Render();
        };
        Unloaded += (_, _) =>
        {
            // Releases the scan claim and nulls the field, so the next Loaded claims again.
            _claim?.Dispose(); _claim = null;
            _rt.Setup.Changed -= OnSetup;
            _rt.Queue.Changed -= OnJobs;
            _rt.BridgePair.StateChanged -= OnPair;
            _tick.Stop();
            // Stops a running camera so it doesn't keep scanning while the screen is hidden. The
            // view stays in the host until ToggleCamera or a later Loaded changes it.
            if (_camera.Content is CameraScannerView cam) cam.StopAsync();
        };
        // A first build before Loaded, so the control has content as soon as it is placed. Loaded
        // renders again once subscriptions are in place.
        Render();
    }

    /// <summary>
    /// Milliseconds since the Unix epoch in UTC. The tick check and PrintPanelLogic.RetryInSeconds
    /// use the same clock.
    /// </summary>
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    void OnSetup(PrintSetup s)
    {
        // A setup change with no pending certificate change ends any re-pair mode, which hides the
        // pairing form again for a fingerprinted bridge.
        if (_rt.BridgePair.State.CertChanged is null) _repairing = false;
        QueueRender();
    }
    /// <summary>The queue fires on every state change; rebuilding the
    ///          whole panel then would rip a focused connection-form field out
    ///          from under an in-progress edit. Re-render on a dispatch instead.</summary>
    void OnJobs(IReadOnlyList<PrintJob> _) => QueueRender();
    /// <summary>Connect buttons track the field text live without a re-render
    ///          (which would steal focus mid-typing).</summary>
    void UpdateEnabled()
    {
        // Uses the same rule as the enabled state passed when DiscoverySection builds the Add
        // button. Change both together.
        if (_netAdd is not null) _netAdd.IsEnabled = _netHost.Text.Trim().Length > 0;
        // Uses the same rule as the pair button's initial state in PcQueueSection: not busy, host
        // not blank, PIN of four or more characters.
        if (_pairGo is not null)
            _pairGo.IsEnabled = !_rt.BridgePair.State.Busy
                                && _bridgeHost.Text.Trim().Length > 0 && _bridgePin.Text.Length >= 4;
    }
    /// <summary>
    /// Every pairing-state change, such as busy, a pending confirmation, an error or a certificate
    /// change, only schedules a rebuild.
    /// </summary>
    void OnPair(LanPairState _) => QueueRender();
    void QueueRender()
    {
        if (_queued) return;
        _queued = true;
        // The flag is reset before Render runs, so a change raised during or after this render
        // queues one more pass instead of being lost.
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    /// <summary>
    /// Scan events are moved onto the UI thread before any state is touched.
    /// </summary>
    void OnScan(ScanEvent e) => Dispatcher.BeginInvoke(() =>
    {
        // An ambiguous match takes its first product. An unknown code sets _unknown but leaves
        // _product as it was, so a previously scanned product stays printable and keeps its name
        // on screen.
        switch (_ctx.Resolve(e))
        {
            case CodeMatch.Product p: _product = p.Item; _unknown = null; _ctx.Feedback(TsdScanEventClass.Ok); break;
            case CodeMatch.Ambiguous a: _product = a.Products[0]; _unknown = null; _ctx.Feedback(TsdScanEventClass.Ok); break;
            case CodeMatch.Unknown u: _unknown = u.Code; _ctx.Feedback(TsdScanEventClass.NotFound); break;
        }
        Render();
    });

    /// <summary>
    /// Passed to ProductLabel.Of as its key-to-text lookup for unit names.
    /// </summary>
    static string Unit(string key) => LookupStrings.Table[key];

    // ---- state handed to PrintRuntime ------------------------------------

    LabelSettings Settings(PrintSetup s) =>
        new(s.Template, s.WidthMm, s.HeightMm, _rt.Spec.Fields(s.Template), Symbology.Auto, s.FontScale);

    /// <summary>
    /// A fixed sample product priced 89.90 in the current currency. It feeds the preview when
    /// nothing is scanned and every test print.
    /// </summary>
    LabelData Sample(string currency) => new(
        PrintStrings.SampleName, ProductLabel.Money(89.90, currency), false, LookupStrings.UnitPcs,
        null, null, null, null, null, "9520000000011", "9520000000011");

    // ---- rendering --------------------------------------------------------

    void Render()
    {
        // Setup and warehouse metadata are read fresh on each pass. The panel keeps no copy of the
        // printer configuration.
        var setup = _rt.Setup.State;
        var meta = _ctx.Meta();
        // Uses the metadata warehouse currency when it is present. Otherwise it falls back to the
        // context's warehouse.
        var currency = meta?.Warehouse?.Currency ?? _ctx.Warehouse.Currency;
        // dest is the destination in effect, deviceAllowed controls the phone tile, and forced is
        // the settings default shown as a hint.
        var (dest, deviceAllowed, forced) =
            PrintPanelLogic.Destination(meta?.Settings, setup.Destination);
        var target = PrintPanelLogic.Target(dest, setup);
        var opts = PrintPanelLogic.Options(_rt, target).Value;
        var settings = Settings(setup);
        // A scanned product is formatted with the current currency and the Unit lookup. Otherwise
        // the sample label is shown.
        var data = _product is { } p ? ProductLabel.Of(p, currency, Unit) : Sample(currency);

        // Rebuild would tear a focused field out mid-edit and lose caret and
        // selection - re-render best effort, focus restored after.
        var focused = Keyboard.FocusedElement as TextBox;
        // The caret is captured before the old tree is torn down. Only TextBoxes are restored.
        var caret = focused?.CaretIndex ?? 0;
        // This must run before Clear. Clearing _col only unhooks its direct children, and the
        // reused fields would stay parented to the old, nested containers.
        DetachFields();
        _col.Children.Clear();
        // Dropped so UpdateEnabled can't touch buttons from the discarded tree. The sections below
        // assign them again when they rebuild them.
        _netAdd = null;
        _pairGo = null;

        var tiles = Wrap(
            TsdUx.Chip(PrintStrings.DestPhone, dest is PrintDestination.Device, "tsd-print-dest-device",
                () => _rt.Setup.Update(s => s with { Destination = PrintDestination.Device })),
            TsdUx.Chip(PrintStrings.DestPc, dest is PrintDestination.PcQueue, "tsd-print-dest-pc",
                () => _rt.Setup.Update(s => s with { Destination = PrintDestination.PcQueue })));
        ((ToggleButtonHost)tiles).Disable("tsd-print-dest-device", !deviceAllowed);
        var destCard = new List<UIElement> { tiles };
        // A blocked device destination shows a warning in place of the default hint. The default
        // hint names the phone tile when forced is "device" and the PC tile for any other value.
        if (!deviceAllowed)
            destCard.Add(Hint(PrintStrings.DestDisabled, "Garvora.Brand.Warning.Brush", "tsd-print-device-disabled"));
        else if (forced is not null)
            destCard.Add(Hint(PrintStrings.DestDefault(forced is "device" ? PrintStrings.DestPhone : PrintStrings.DestPc)));
        _col.Children.Add(SectionCard(PrintStrings.Destination, destCard));

        // The device printer and discovery cards replace the PC-queue card. The label, print and
        // queue cards appear for both destinations.
        if (dest is PrintDestination.Device)
        {
            _col.Children.Add(DevicePrinterSection(setup.Selected));
            _col.Children.Add(DiscoverySection());
        }
        else _col.Children.Add(PcQueueSection(setup));
        _col.Children.Add(LabelSection(setup, data, settings, opts));
        _col.Children.Add(PrintSection(dest, target, data, settings, currency));
        _col.Children.Add(QueueSection());

        // Restore focus and caret on the field being typed.
        if (focused is not null && (focused == _netHost || focused == _netPort
                || focused == _bridgeHost || focused == _bridgePin))
            Dispatcher.InvokeAsync(() =>
            {
                // A field that didn't make it into the new tree, for example a bridge field after
                // switching to the phone destination, is not visible, so focus is left alone.
                if (!focused.IsVisible) return;
                focused.Focus();
                // Clamped, because the text may have become shorter since the caret was captured.
                // For example, caret 7 on a 5-character text gives 5.
                focused.CaretIndex = Math.Min(caret, focused.Text.Length);
            }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Pull the connection fields out of their parent before the
    ///          column is cleared: a WPF element has exactly one parent.</summary>
    void DetachFields()
    {
        // Covers the three parent kinds a field can end up under. _camera sits directly in a
        // StackPanel. The pair-status and suggestion views are detached in PcQueueSection instead.
        foreach (var f in new FrameworkElement[] { _netHost, _netPort, _bridgeHost, _bridgePin, _camera })
            if (f.Parent is Panel panel) panel.Children.Remove(f);
            else if (f.Parent is Decorator dec) dec.Child = null;
            else if (f.Parent is ContentControl cc) cc.Content = null;
    }

    // ---- layout helpers ---------------------------------------------------

    static Border SectionCard(string title, IEnumerable<UIElement> content)
    {
        var stack = new StackPanel();
        stack.Children.Add(TsdUx.Text(title, "Garvora.Text.Title", bold: true));
        foreach (var c in content)
        {
            // Only elements still at the default margin get the 6-pixel top gap, so a margin set
            // by the caller, such as a job row's, is kept.
            if (c is FrameworkElement fe && fe.Margin == default) fe.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(c);
        }
        var border = new Border { Child = stack, Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10) };
        // A resource reference rather than a fixed style, so the card follows theme resource
        // changes.
        border.SetResourceReference(StyleProperty, "Garvora.Card");
        return border;
    }

    TextBlock Hint(string text, string? brushKey = null, string? id = null)
    {
        var tb = TsdUx.Caption(text);
        if (brushKey is not null) tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        // Both the automation id and the name are set only when an id is given, and the name
        // repeats the visible text.
        if (id is not null) { AutomationProperties.SetAutomationId(tb, id); AutomationProperties.SetName(tb, text); }
        return tb;
    }

    static TextBlock Label(string text)
    {
        var tb = TsdUx.Text(text, "Garvora.Text.Body", bold: true);
        tb.Margin = new Thickness(0, 8, 0, 2);
        return tb;
    }

    // ---- destination printers --------------------------------------------

    UIElement DevicePrinterSection(PrinterProfile? printer)
    {
        var rows = new List<UIElement>();
        // With no selected printer the card only shows the warning. No option controls are built.
        if (printer is null)
        {
            rows.Add(Hint(PrintStrings.NoPrinter, "Garvora.Brand.Warning.Brush", "tsd-print-no-printer"));
            return SectionCard(PrintStrings.Printer, rows);
        }

        // Rewrites the whole printer list, applying fn only to the entry whose Id matches the
        // shown printer. The other printers keep their options.
        void Update(Func<PrinterOptions, PrinterOptions> fn) =>
            _rt.Setup.Update(s => s with
            {
                Printers = s.Printers.Select(p => p.Id == printer.Id ? p with { Options = fn(p.Options) } : p).ToList()
            });

        var name = TsdUx.Text(printer.Name, "Garvora.Text.Body", bold: true);
        AutomationProperties.SetAutomationId(name, "tsd-print-printer-name");
        var remove = TsdUx.Button(PrintStrings.RemovePrinter, "tsd-print-printer-remove",
            () => _rt.Setup.Update(s => PrintPanelLogic.Remove(s, printer.Id)));
        rows.Add(TsdUx.Split(TsdUx.Column(2, name,
            TsdUx.Caption((printer.Transport == TransportKind.Tcp ? "🖧 " : "ᛒ ") + printer.Address)), remove));
        // Non-TCP transports still show their options, with a danger hint added under the header.
        if (printer.Transport != TransportKind.Tcp)
            rows.Add(Hint(PrintStrings.Table["TransportUnsupported"], "Garvora.Brand.Danger.Brush", "tsd-print-transport-unsupported"));

        rows.Add(Label(PrintStrings.Language));
        // One chip per enum value, in enum order. The one equal to the printer's language is
        // selected.
        rows.Add(Wrap(Enum.GetValues<PrinterLanguage>().Select(l => (UIElement)TsdUx.Chip(
            LanguageName(l), printer.Options.Language == l, "tsd-print-lang-" + PrinterLanguageWire.Wire(l),
            () => Update(o => o with { Language = l }))).ToArray()));
        rows.Add(Label(PrintStrings.Resolution));
        // Only 203 and 300 dpi are offered. A stored dpi of any other value leaves no chip
        // selected.
        rows.Add(Wrap(new[] { 203, 300 }.Select(d => (UIElement)TsdUx.Chip(
            $"{d} dpi", printer.Options.Dpi == d, "tsd-print-dpi-" + d,
            () => Update(o => o with { Dpi = d }))).ToArray()));
        // The paper-width row exists only for ESC/POS. Choosing 58 mm stores 384 dots and 80 mm
        // stores 576, and a chip is selected when the stored dot width equals its pair's dots.
        if (printer.Options.Language == PrinterLanguage.EscPos)
        {
            rows.Add(Label(PrintStrings.PaperWidth));
            rows.Add(Wrap(new (int Mm, int Dots)[] { (58, 384), (80, 576) }.Select(x => (UIElement)TsdUx.Chip(
                $"{x.Mm} mm", printer.Options.EscposWidthDots == x.Dots, "tsd-print-paper-" + x.Mm,
                () => Update(o => o with { EscposWidthDots = x.Dots }))).ToArray()));
        }
        var native = new CheckBox { IsChecked = printer.Options.NativeCodes, MinHeight = 40, VerticalAlignment = VerticalAlignment.Center }
            .TestId("tsd-print-native-codes");
        AutomationProperties.SetName(native, PrintStrings.NativeCodes);
        // Click runs after the box has toggled, so IsChecked already holds the new value.
        native.Click += (_, _) => Update(o => o with { NativeCodes = native.IsChecked == true });
        rows.Add(TsdUx.Split(TsdUx.Column(2,
                TsdUx.Text(PrintStrings.NativeCodes, "Garvora.Text.Body"),
                TsdUx.Caption(PrintStrings.NativeCodesHint)),
            native));
        return SectionCard(PrintStrings.Printer, rows);
    }

    /// <summary>
    /// Any language other than the first three, including values added later, is labelled CPCL.
    /// </summary>
    static string LanguageName(PrinterLanguage l) => l switch
    {
        PrinterLanguage.EscPos => "ESC/POS",
        PrinterLanguage.Tspl => "TSPL",
        PrinterLanguage.Zpl => "ZPL",
        _ => "CPCL",
    };

    UIElement DiscoverySection()
    {
        var rows = new List<UIElement> { Label(PrintStrings.Network) };
        var host = TsdUx.Column(2, TsdUx.Caption(PrintStrings.Host), _netHost);
        var port = TsdUx.Column(2, TsdUx.Caption(PrintStrings.Port), _netPort);
        port.Margin = new Thickness(8, 0, 0, 0);
        rows.Add(TsdUx.Split(host, port));
        // The initial enabled state matches UpdateEnabled, which keeps it in step while typing.
        // The host and port text are read when the button is pressed.
        var add = _netAdd = TsdUx.Button(PrintStrings.Add, "tsd-print-net-add",
            () => _rt.Setup.Update(s => PrintPanelLogic.Add(s, PrintPanelLogic.NetworkPrinter(_netHost.Text, _netPort.Text))),
            ButtonKind.Primary, _netHost.Text.Trim().Length > 0);
        // Disabled and relabelled while a scan runs, which blocks overlapping scans from this
        // button.
        var scan = TsdUx.Button(_netScanning ? PrintStrings.Scanning : PrintStrings.ScanNetwork,
            "tsd-print-net-scan", () => _ = ScanNetworkAsync(), ButtonKind.Normal, !_netScanning);
        scan.Margin = new Thickness(8, 0, 0, 0);
        rows.Add(TsdUx.Row(add, scan));
        // Set when the last scan found nothing or failed, even if earlier scans filled the list
        // below.
        if (_netNone) rows.Add(Hint(PrintStrings.NoNetworkFound));
        if (_found.Count > 0)
        {
            rows.Add(Label(PrintStrings.Found));
            // Names that look like printers come first. The sort is stable, so discovery order is
            // kept within each group.
            foreach (var f in _found.OrderByDescending(x => PrinterDiscovery.LooksLikePrinter(x.Name)))
            {
                var card = TsdUx.CardButton(TsdUx.Column(2,
                        TsdUx.Text(f.Name, "Garvora.Text.Body", bold: PrinterDiscovery.LooksLikePrinter(f.Name)),
                        TsdUx.Caption(TransportKindWire.Wire(f.Kind).ToUpperInvariant() + " · " + f.Address)),
                    "tsd-print-found-" + f.Address, f.Name,
                    () => _rt.Setup.Update(s => PrintPanelLogic.Add(s, f)));
                card.MinHeight = 44;
                rows.Add(card);
            }
        }
        return SectionCard(PrintStrings.FindPrinter, rows);
    }

    async Task ScanNetworkAsync()
    {
        var prefix = PrinterDiscovery.LocalPrefix();
        // With no local network prefix there is nothing to scan, so the no-results hint appears at
        // once.
        if (prefix is null) { _netNone = true; Render(); return; }
        // Render runs before the await so the button shows the scanning state while the probe
        // runs.
        _netScanning = true; _netNone = false; Render();
        try
        {
            var found = await PrinterDiscovery.ScanNetworkAsync(prefix);
            foreach (var f in found)
                if (_found.All(x => x.Address != f.Address)) _found.Add(f);
            _netNone = found.Count == 0;
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or OperationCanceledException or InvalidOperationException)
        { _netNone = true; }
        // The flag is cleared and the card redrawn on both the success and the caught-failure
        // path.
        _netScanning = false;
        Render();
    }

    // ---- PC queue ---------------------------------------------------------

    UIElement PcQueueSection(PrintSetup setup)
    {
        var rows = new List<UIElement>();
        var pair = _rt.BridgePair.State;
        // A paired bridge shows its address, a security line, and an Unpair button. The automation
        // id reflects whether a fingerprint is pinned.
        if (setup.Bridge is { } b)
        {
            var tb = TsdUx.Text(PrintStrings.BridgePaired($"{b.Host}:{b.Port}"), "Garvora.Text.Body", bold: true);
            AutomationProperties.SetAutomationId(tb, "tsd-print-bridge-paired");
            rows.Add(tb);
            var sec = LanPairStatus.SecurityLine(b.Fingerprint);
            AutomationProperties.SetAutomationId(sec, b.Fingerprint is not null ? "tsd-print-bridge-secure" : "tsd-print-bridge-insecure");
            rows.Add(sec);
            var unpair = TsdUx.Button(PrintStrings.Unpair, "tsd-print-bridge-unpair", () =>
            {
                // Resets the pairing runtime and the re-pair mode before clearing the stored
                // bridge, so the following render shows an idle pairing form.
                _rt.BridgePair.Reset();
                _repairing = false;
                _rt.Setup.Update(s => s with { Bridge = null });
            });
            unpair.HorizontalAlignment = HorizontalAlignment.Left;
            rows.Add(unpair);
        }
        // The single status view is redrawn from the projected state, then moved out of the
        // previous card before it is added here.
        _pairStatus.Render(ToDevice(pair));
        if (_pairStatus.Parent is Panel dp) dp.Children.Remove(_pairStatus);
        rows.Add(_pairStatus);
        // The form shows when no bridge is stored, during re-pair, or for a bridge without a
        // pinned fingerprint.
        if (setup.Bridge is null || _repairing || setup.Bridge.Fingerprint is null)
        {
            // Hidden while a fingerprint confirmation is pending. The operator answers it in the
            // status view, which calls BridgePair.Confirm.
            if (pair.Confirm is null)
            {
                rows.Add(TsdUx.Column(2, TsdUx.Caption(PrintStrings.BridgeHost), _bridgeHost));
                // Reused across renders like _pairStatus: taken out of the previous card first.
                if (_bridges.Parent is Panel bp) bp.Children.Remove(_bridges);
                // Suggestions are disabled while a pairing attempt is busy.
                _bridges.SetEnabled(!pair.Busy);
                rows.Add(_bridges);
                rows.Add(TsdUx.Column(2, TsdUx.Caption(PrintStrings.Pin), _bridgePin));
                var go = _pairGo = TsdUx.Button(PrintStrings.PairBridge, "tsd-print-bridge-pair", () =>
                {
                    // The field text is split into host and port here, with 9101 handed to
                    // HostPort along with the text.
                    var (host, port) = PrintPanelLogic.HostPort(_bridgeHost.Text, 9101);
                    _rt.BridgePair.Start(host, port, _bridgePin.Text);
                }, ButtonKind.Primary,
                    !pair.Busy && _bridgeHost.Text.Trim().Length > 0 && _bridgePin.Text.Length >= 4);
                go.HorizontalAlignment = HorizontalAlignment.Left;
                rows.Add(go);
            }
        }
        rows.Add(Label(PrintStrings.PcLanguage));
        rows.Add(Wrap(Enum.GetValues<PrinterLanguage>().Select(l => (UIElement)TsdUx.Chip(
            LanguageName(l), setup.PcLanguage == l, "tsd-print-pc-lang-" + PrinterLanguageWire.Wire(l),
            () => _rt.Setup.Update(s => s with { PcLanguage = l }))).ToArray()));
        return SectionCard(PrintStrings.Bridge, rows);
    }

    /// <summary>Asks the server for the user's bridges (by the warehouse's location) and lists them; a
    /// failed call lists none.</summary>
    async Task SuggestBridgesAsync()
    {
        // Uses the runtime's HttpClient when it has one, otherwise the shared fallback. A missing
        // ID token is sent as an empty string.
        var list = await Garvora.Device.Bridge.LanBridgeSuggest.FetchAsync(_ctx.Runtime.Http ?? BridgeHttp.Value,
            await _ctx.Runtime.Auth.ApiBaseAsync(), await _ctx.Runtime.Auth.IdTokenAsync() ?? "", _ctx.Warehouse.LocationId);
        // A null result is shown as an empty list.
        _bridges.Render(list ?? []);
    }

    /// <summary>Projection of the print runtime's pair state onto the device
    ///        pair state that LanPairStatus renders.</summary>
    internal static Garvora.Device.Bridge.LanPairState ToDevice(LanPairState s)
    {
        // Copies the pending confirmation field by field. Null stays null.
        var p = s.Confirm is { } c ? new Garvora.Device.Bridge.LanPairPending(c.Host, c.Port, c.Pin, c.Fingerprint) : null;
        // Maps the error by its enum name. No error, or a name the device enum lacks, gives null.
        var e = Enum.TryParse<Garvora.Device.Bridge.LanPairError>(s.Error?.ToString(), out var err) ? err : (Garvora.Device.Bridge.LanPairError?)null;
        // Carries over the pinned and presented fingerprints of a certificate change unchanged.
        var ch = s.CertChanged is { } n ? new Garvora.Device.Bridge.LanCertChange(n.Pinned, n.Presented) : null;
        return new Garvora.Device.Bridge.LanPairState(s.Busy, p, e, ch);
    }

    // ---- label ------------------------------------------------------------

    UIElement LabelSection(PrintSetup setup, LabelData data, LabelSettings settings, PrinterOptions opts)
    {
        var rows = new List<UIElement>();
        rows.Add(Wrap(new (LabelTemplate Template, string Name)[]
            {
                (LabelTemplate.Price, PrintStrings.TemplatePrice),
                (LabelTemplate.Shelf, PrintStrings.TemplateShelf),
                (LabelTemplate.Warehouse, PrintStrings.TemplateWarehouse),
            }
            .Select(x => (UIElement)TsdUx.Chip(x.Name, setup.Template == x.Template,
                "tsd-print-template-" + LabelWire.Wire(x.Template),
                () => _rt.Setup.Update(s => s with { Template = x.Template }))).ToArray()));
        rows.Add(Label(PrintStrings.Size));
        // Presets that Spec can't resolve are skipped. The chip text turns each 'x' in the id into
        // '×', so 58x40 shows as 58×40.
        rows.Add(Wrap(PrintPanelLogic.RollPresets.Select(id => _rt.Spec.Preset(id)).Where(p => p is not null)
            .Select(p => (UIElement)TsdUx.Chip(p!.Id.Replace('x', '×'), setup.SizePreset == p.Id,
                "tsd-print-size-" + p.Id,
                () => _rt.Setup.Update(s => s with { SizePreset = p.Id, WidthMm = p.WMm, HeightMm = p.HMm })))
            .ToArray()));

        rows.Add(Label(PrintStrings.Preview));
        var image = new Image
        {
            Height = 180, Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Nearest-neighbour scaling keeps the printer's dots sharp when the bitmap is scaled to
        // 180 pixels high.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        var frame = new Border
        {
            Child = image, Background = System.Windows.Media.Brushes.White,
            Padding = new Thickness(4), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        AutomationProperties.SetAutomationId(frame, "tsd-print-preview");
        rows.Add(frame);
        // Not awaited. The image fills in when the rendering finishes and stays empty until then.
        _ = RenderPreviewAsync(image, data, settings, opts);
        return SectionCard(PrintStrings.Label, rows);
    }

    async Task RenderPreviewAsync(Image target, LabelData data, LabelSettings settings, PrinterOptions opts)
    {
        // Rendered with the target printer's options so the preview matches
        // what the printer prints.
        try
        {
            // The bitmap is drawn on a pool thread. The await resumes on the UI thread, where
            // Source can be set. A result that finishes after a re-render lands on an Image that
            // is no longer shown.
            var li = await Task.Run(() => _rt.Preview(data, settings, opts));
            target.Source = LabelPreview.ToBitmapSource(li.Bitmap);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { target.Source = null; }
    }

    // ---- print buttons + result + queue ----------------------------------

    UIElement PrintSection(PrintDestination dest, PrintTarget? target,
        LabelData data, LabelSettings settings, string currency)
    {
        // Checks the scanned product first, then the unknown code, then falls back to the scan
        // prompt. The danger colour applies only when no product is held and the last code was
        // unknown.
        var product = _product is { } p ? PrintStrings.Product(p.Name)
            : _unknown is { } c ? PrintStrings.ProductUnknown(c) : PrintStrings.ScanProduct;
        var name = TsdUx.Text(product, "Garvora.Text.Body");
        AutomationProperties.SetAutomationId(name, "tsd-print-product");
        if (_product is null && _unknown is not null) name.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        var rows = new List<UIElement>();
        rows.Add(TsdUx.Split(name, TsdUx.IconButton("\uE8FE", PrintStrings.Camera, "tsd-print-camera", ToggleCamera)));
        // _camera is always re-added, which keeps it parented across rebuilds.
        rows.Add(_camera); // reparented here whether or not the scanner is visible

        // The new count goes through PrintPanelLogic.Copies before it is stored, then the card is
        // rebuilt to show it.
        var minus = TsdUx.Button("−", "tsd-print-copies-minus", () => { _copies = PrintPanelLogic.Copies(_copies - 1); Render(); });
        var plus = TsdUx.Button("+", "tsd-print-copies-plus", () => { _copies = PrintPanelLogic.Copies(_copies + 1); Render(); });
        var count = TsdUx.Text(_copies.ToString(System.Globalization.CultureInfo.InvariantCulture), "Garvora.Text.Title", null, true, false);
        count.VerticalAlignment = VerticalAlignment.Center;
        count.Margin = new Thickness(12, 0, 12, 0);
        AutomationProperties.SetAutomationId(count, "tsd-print-copies");
        var copies = TsdUx.Text(PrintStrings.Copies, "Garvora.Text.Body", null, false, false);
        copies.VerticalAlignment = VerticalAlignment.Center;
        copies.Margin = new Thickness(0, 0, 12, 0);
        rows.Add(TsdUx.Row(copies, minus, count, plus));

        var print = TsdUx.Button("🖨  " + PrintStrings.Print, "tsd-print-go",
            () => { if (_product is { } p) Print(dest, target, data, settings, p.Name); }, ButtonKind.Primary, _product is not null);
        var test = TsdUx.Button(PrintStrings.TestPrint, "tsd-print-test",
            () => Print(dest, target, Sample(currency), settings, PrintStrings.TestPrint));
        test.Margin = new Thickness(8, 0, 0, 0);
        rows.Add(TsdUx.Row(print, test));

        // The last print outcome stays on screen across re-renders until the next print replaces
        // it.
        if (_message is { } m)
            rows.Add(Hint(m.Text, m.Error ? "Garvora.Brand.Danger.Brush" : "Garvora.Brand.Success.Brush",
                "tsd-print-message"));
        return SectionCard(PrintStrings.Print, rows);
    }

    void Print(PrintDestination dest, PrintTarget? target, LabelData data,
        LabelSettings settings, string title)
    {
        // With no target nothing is queued. The error text asks for a printer or a PC connection,
        // depending on the destination.
        if (target is null)
        {
            _message = (dest is PrintDestination.Device ? PrintStrings.SelectPrinterFirst : PrintStrings.ConnectPcFirst, true);
            Render();
            return;
        }
        // Copied before the task starts, so later presses of plus or minus don't change a job that
        // is already being submitted.
        var copies = _copies;
        _ = Task.Run(async () =>
        {
            // PrintAsync runs off the UI thread. The outcome is moved back through the Dispatcher
            // before state changes.
            var job = await _rt.PrintAsync(title, data, settings, copies, target);
            await Dispatcher.InvokeAsync(() =>
            {
                // A null job reports the select-printer message, even on the PC-queue destination.
                _message = job is null ? (PrintStrings.SelectPrinterFirst, true) : (PrintStrings.Sent, false);
                Render();
            });
        });
    }

    void ToggleCamera()
    {
        // Toggles the view: a running view is stopped and removed, otherwise a new product-mode
        // scanner is created and bound to the hub and station.
        if (_camera.Content is CameraScannerView prev) { prev.StopAsync(); _camera.Content = null; }
        else
            _camera.Content = new CameraScannerView
            {
                Hub = _ctx.Hub,
                DeviceId = _ctx.Who.StationId,
                Mode = CameraScanMode.Product,
                Height = 220,
                Margin = new Thickness(0, 6, 0, 0),
            };
        Render();
    }

    UIElement QueueSection()
    {
        var rows = new List<UIElement>();
        // The newest jobs come first. An empty queue shows only the muted empty text.
        var jobs = _rt.Queue.Jobs.OrderByDescending(j => j.CreatedAt).ToList();
        if (jobs.Count == 0) rows.Add(TsdUx.Muted(PrintStrings.QueueEmpty));
        // One timestamp is used for every row, so all countdowns in a pass agree.
        var now = Now();
        foreach (var j in jobs)
        {
            var chip = new StatusChip { Label = PrintStrings.Table[PrintPanelLogic.StatusKey(j.Status)],
                Tone = PrintPanelLogic.Tone(j.Status) switch
                {
                    JobTone.Success => StatusTone.Success, JobTone.Danger => StatusTone.Danger,
                    JobTone.Warning => StatusTone.Warning, _ => StatusTone.Neutral,
                },
                VerticalAlignment = VerticalAlignment.Center }.TestId("tsd-print-job-status");
            var rowContent = new StackPanel();
            rowContent.Children.Add(TsdUx.Split(TsdUx.Text(j.Title, "Garvora.Text.Body", null, false, false), chip));
            // A stored failure code is turned into operator text once and reused by the hints
            // below.
            var reason = j.LastError is { } code ? ReasonText(code) : null;
            var retry = PrintPanelLogic.RetryInSeconds(j, now);
            // A pending retry countdown wins over the Uncertain hint, which wins over a failure
            // reason. A Failed job with no stored code gets no hint.
            if (retry is not null) rowContent.Children.Add(Hint(PrintStrings.RetryIn(retry) + (reason is null ? "" : " · " + reason)));
            else if (j.Status == JobStatus.Uncertain) rowContent.Children.Add(Hint(PrintStrings.UncertainHint, "Garvora.Brand.Warning.Brush"));
            else if (j.Status == JobStatus.Failed && reason is not null) rowContent.Children.Add(Hint(reason, "Garvora.Brand.Danger.Brush"));
            // The retry and dismiss tasks are not awaited. The queue's Changed event re-renders
            // the list when they take effect.
            if (PrintPanelLogic.CanRetry(j.Status))
            {
                var again = TsdUx.Button(PrintStrings.PrintAgain, "tsd-print-job-retry", () => _rt.Queue.RetryAsync(j.Id));
                var dismiss = TsdUx.Button(PrintStrings.Dismiss, "tsd-print-job-dismiss", () => _rt.Queue.DismissAsync(j.Id));
                dismiss.Margin = new Thickness(8, 0, 0, 0);
                rowContent.Children.Add(TsdUx.Row(again, dismiss));
            }
            // Each job row is grouped under an automation id that carries the job's Id, with the
            // title as its name.
            var item = TsdUx.Group("tsd-print-job-" + j.Id, rowContent, j.Title);
            item.Margin = new Thickness(0, 6, 0, 6);
            rows.Add(item);
        }
        return SectionCard(PrintStrings.Queue, rows);
    }

    /// <summary>Operator-facing text for a persisted failure code: pairing
    ///          reasons read through the pairing table, print-side codes
    ///          through the print table, anything unexpected is echoed verbatim.</summary>
    static string ReasonText(string code)
    {
        var r = PrintPanelLogic.Reason(code);
        // An unrecognised code comes back in Raw and is shown exactly as stored.
        if (r.Raw is not null) return r.Raw;
        // The "lanPair" namespace reads from the pairing string table. Every other namespace reads
        // from the print table.
        return r.Ns == "lanPair" ? Garvora.Device.UI.Strings.LanPairStrings.Table[r.Key] : PrintStrings.Table[r.Key];
    }

    static TextBox Field(string id, string name, double width = double.NaN)
    {
        // A NaN width means automatic sizing. Only the port field passes 96.
        var f = new TextBox { MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center, Width = width };
        AutomationProperties.SetAutomationId(f, id);
        AutomationProperties.SetName(f, name);
        return f;
    }

    static void Filter(TextBox box, Func<char, bool> allowed, int max)
    {
        // Keeps the allowed characters in order, up to max. For example, "91a00" becomes "9100"
        // and "123456" becomes "12345".
        var cleaned = new string([.. box.Text.Where(allowed).Take(max)]);
        if (cleaned == box.Text) return;
        var pos = box.CaretIndex;
        box.Text = cleaned;
        // The caret keeps its position, clamped to the new length. Caret 3 in "91a00" stays 3 in
        // "9100".
        box.CaretIndex = Math.Min(pos, cleaned.Length);
    }

    /// <summary>
    /// Always returns a ToggleButtonHost, which the cast in Render relies on.
    /// </summary>
    static WrapPanel Wrap(params UIElement[] children) => new ToggleButtonHost(children);

    /// <summary>
    ///   Holds toggle buttons so a destination can be greyed out after the
    ///   chips are built.
    /// </summary>
    sealed class ToggleButtonHost : WrapPanel
    {
        /// <summary>
        /// The children are added in the order given, so the chips keep their listed order.
        /// </summary>
        public ToggleButtonHost(UIElement[] children) { foreach (var c in children) Children.Add(c); }
        /// <summary>
        /// Matches children by automation id. Passing false enables a matching chip again.
        /// </summary>
        public void Disable(string id, bool disabled)
        {
            foreach (var fe in Children.OfType<FrameworkElement>())
                if (AutomationProperties.GetAutomationId(fe) == id) fe.IsEnabled = !disabled;
        }
    }
}
