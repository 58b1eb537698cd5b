/*
 * Runs the handheld screen for moving stock between warehouse cells, or for putting away unplaced
 * stock when the operation kind is putaway. It wraps a CellsController that holds the session
 * state. Scans come in through the hub claim taken on Loaded and are classified. On the Find tab
 * they become a read-only lookup; otherwise they go to the controller as a cell or product choice,
 * and each outcome becomes a feedback signal plus a message line. Controller and network changes
 * call Render, which rebuilds banners, tabs, the active tab's body and the bottom action bar from
 * scratch. A timer refreshes the session while online, and FinishAsync submits the session and
 * then posts it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Sync;
using Garvora.Tsd.Cells;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Cells;

/// <summary>
/// Перемещение и размещение по ячейкам.
/// </summary>
public sealed class CellsScreen : UserControl
{
    /// <summary>
    /// Feedback classes treated as failures. Say shows the message in the error colour for these,
    /// and CellChosenAsync leaves "move all" armed after most of them so the operator can try
    /// another cell.
    /// </summary>
    private static readonly HashSet<TsdScanEventClass> ErrorFeedback =
    [
        TsdScanEventClass.Blocked, TsdScanEventClass.CellRequired, TsdScanEventClass.CellWrong,
        TsdScanEventClass.NotFound,
    ];

    /// <summary>
    /// Shared operation context: scan hub, feedback signal, settings, snapshot, session client,
    /// posting and the close action all come from here.
    /// </summary>
    private readonly TsdOperationContext _ctx;
    /// <summary>
    /// Owns the session state read through St; its Changed event is what redraws the screen after
    /// every controller action.
    /// </summary>
    private readonly CellsController _c;
    /// <summary>
    /// Kept beside the controller so the Find tab can call WhereAsync directly, without creating
    /// any movement in the session.
    /// </summary>
    private readonly ICellsBackend _backend;
    /// <summary>
    /// True for putaway, false for relocation. It selects the Work tab layout, the success texts
    /// and the "take all" source.
    /// </summary>
    private readonly bool _putaway;
    /// <summary>
    /// Receipt items handed over from receiving; set only in putaway mode, null for relocation.
    /// </summary>
    private readonly CellsHandoff.ReceiptItems? _handoff;
    /// <summary>
    /// Product cache keyed by id with ordinal comparison. It is filled by scans, picks and snapshot
    /// lookups so rows can show names without resolving again.
    /// </summary>
    private readonly Dictionary<string, TsdProduct?> _products = new Dictionary<string, TsdProduct?>(StringComparer.Ordinal);

    // Разметка окна: баннеры всегда сверху (их не вытесняет скролл), ввод и
    // камера — всегда видны. Только содержимое скроллится
    // (docs/app-design/ui/25-tsd.md §«Карта приложений»).
    private readonly StackPanel _banners;
    private readonly WrapPanel _tabs;
    private readonly Border _camera;
    /// <summary>
    /// Code field. Enter or the Add button sends its trimmed text to the scan hub as a manual scan,
    /// so it returns through OnScanAsync like any other scan.
    /// </summary>
    private readonly TextBox _code;
    /// <summary>
    /// Quantity field, read by TakeQty only for product scans whose code carries no quantity and no
    /// marking.
    /// </summary>
    private readonly TextBox _qty;
    private readonly Button _add;
    private readonly TextBlock _message;
    /// <summary>
    /// Scrolling body, cleared and refilled by Render for the active tab.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// Bottom action bar outside the scroll, rebuilt by RenderBottom.
    /// </summary>
    private readonly DockPanel _bottom;

    /// <summary>
    /// Created on the first Loaded and reused on later loads; started on Loaded, stopped and
    /// unhooked on Unloaded.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Scan hub claim held only while the screen is loaded; disposing it stops scans from reaching
    /// this screen.
    /// </summary>
    private IDisposable? _claim;
    private Tab _tab;
    /// <summary>
    /// Message line as text plus an error flag; null hides the message block entirely.
    /// </summary>
    private (string Text, bool Error)? _msg;
    /// <summary>
    /// True while FinishAsync runs; it disables the finish button so a second submit or post cannot
    /// start.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// When armed, the next chosen cell receives the whole content of the source cell instead of a
    /// single pending product.
    /// </summary>
    private bool _moveAllArmed;
    /// <summary>
    /// Last lookup shown on the Find tab; it survives tab switches until the next lookup replaces
    /// it.
    /// </summary>
    private FindResult? _find;
    /// <summary>
    /// Tick counter; OnTick uses it to refresh the task view only on every fourth tick.
    /// </summary>
    private int _tick;

    private enum Tab { Work, Lines, Find }

    /// <summary>Итог поиска: задел — показ без сети, полный — после ответа <c>/where</c>.</summary>
    private abstract record FindResult
    {
        /// <param name="Fresh">false — данные с сервера ещё не пришли.</param>
        public sealed record Cell(string Code, IReadOnlyList<ProductQty> Items, bool Fresh) : FindResult;

        /// <summary>
        /// Product result: the cells holding the product, its unplaced quantity, and total stock,
        /// which is null when unknown and then not shown.
        /// </summary>
        public sealed record Product(TsdProduct Item, IReadOnlyList<CellQty> Cells, double Unplaced,
            double? Stock, bool Fresh) : FindResult;
    }

    /// <summary>
    /// Production entry point: builds the API backend for the context's owner id and delegates to
    /// the internal constructor.
    /// </summary>
    public CellsScreen(TsdOperationContext ctx)
        : this(ctx, new CellsApiBackend(ctx.Api, ctx.Who.OwnerId))
    {
    }

    /// <summary>Внутренний конструктор для тестов контроллера и экрана.</summary>
    internal CellsScreen(TsdOperationContext ctx, ICellsBackend backend)
    {
        _ctx = ctx;
        _backend = backend;
        // The handoff from receiving is read only in putaway mode, once, at construction.
        _putaway = ctx.Kind == TsdOperationKind.Putaway;
        _handoff = _putaway ? CellsHandoff.Receipt : null;
        // The controller receives a lambda rather than a view object, so it can take a fresh
        // snapshot view whenever it needs one.
        _c = new CellsController(ctx.Kind, ctx.Who, ctx.Client,
            CellsScreens.StoreFor(ctx), backend, () => CellsScreens.SnapshotView(ctx));

        IsTabStop = false;
        AutomationProperties.SetAutomationId(this, "tsd-cells");
        _message = TsdUx.Text("", "Garvora.Text.Body", null, false, true);
        _message.Margin = new Thickness(16, 0, 16, 4);
        AutomationProperties.SetAutomationId(_message, "tsd-cells-message");
        _camera = new Border { Margin = new Thickness(16, 0, 16, 0) };
        _tabs = new WrapPanel { Margin = new Thickness(16, 4, 16, 0) };
        _banners = new StackPanel { Margin = new Thickness(16, 4, 16, 0) };
        _code = new TextBox { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
        // На ПСД с кнопкой: Enter в поле кода → «Добавить» (docs/app-design/ui/25-tsd.md).
        _qty = new TextBox { Text = "1", Width = 88, MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0) };
        // The Add button runs the same SubmitCode as Enter in the code field.
        _add = TsdUx.Button(TsdShellStrings.Add, "tsd-scan-add", SubmitCode);
        _add.Margin = new Thickness(8, 0, 0, 0);
        _body = new StackPanel();
        _bottom = new DockPanel { LastChildFill = false, Margin = new Thickness(12) };

        // Build runs after every control above exists, because it wires their events and places
        // them in the layout.
        Content = Build();

        // Controller changes go through LookupUi.Ui before Render, like every other callback into
        // rendering on this screen.
        _c.Changed += _ => Lookup.LookupUi.Ui(this, Render);
        Loaded += async (_, _) =>
        {
            // The ??= guard keeps a second Loaded from taking a second claim while one is held.
            // Each scan starts OnScanAsync without awaiting it.
            _claim ??= ctx.Hub.Claim(e => Lookup.LookupUi.Ui(this, () => _ = OnScanAsync(e)));
            ctx.Runtime.Network.Changed += OnNetwork;
            ctx.Client.Changed += OnSession;
            // Only the first Loaded creates the timer; the Tick handler is added here and removed
            // on Unloaded, so it is attached once per load.
            _timer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _timer.Tick += OnTick;
            _timer.Start();
            // Render runs before the awaits so the screen shows the current state while base data
            // and the session load.
            Render();
            // Order matters: base data first, then attach the existing session if the context has
            // one, then sync local state, then take the first snapshot.
            await _c.LoadBaseAsync();
            if (ctx.SessionId is { } sid) await _c.AttachAsync(sid);
            _c.SyncLocal();
            OnTick(null, EventArgs.Empty); // первый снимок сессии — сразу, а не через 8 с
        };
        // Unloaded undoes everything Loaded attached: the claim, both subscriptions and the timer,
        // so a hidden screen gets no scans or refreshes.
        Unloaded += (_, _) =>
        {
            _claim?.Dispose();
            _claim = null;
            ctx.Runtime.Network.Changed -= OnNetwork;
            ctx.Client.Changed -= OnSession;
            if (_timer is not null) { _timer.Stop(); _timer.Tick -= OnTick; }
        };
    }

    private CellsState St => _c.State;

    private bool Online => _ctx.Online();

    /// <summary>
    /// Network changes always redraw, which updates the offline banner and the finish button; a
    /// return to online also refreshes at once.
    /// </summary>
    private void OnNetwork() => Lookup.LookupUi.Ui(this, () =>
    {
        Render();
        if (Online) OnTick(null, EventArgs.Empty); // вернулась сеть — снимок сразу
    });

    private void OnSession(string sessionId)
    {
        // Only changes to this screen's own session trigger a local sync; changes to other
        // sessions are ignored.
        if (sessionId == St.SessionId) Lookup.LookupUi.Ui(this, _c.SyncLocal);
    }

    /// <summary>
    /// Timer handler. It does nothing offline, and any refresh exception is swallowed so a failed
    /// request does not escape the timer callback.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        if (!Online) return;
        // Снимок задания берётся не каждый тик.
        try
        {
            // Post-increment: ticks 0, 4, 8… refresh the view and 1–3 do not. With the 8 s
            // interval that is about every 32 s, and the direct call from Loaded uses tick 0 and
            // so includes the view.
            if (_tick++ % 4 == 0) await _c.RefreshViewAsync();
            await _c.RefreshAsync();
        }
        catch (Exception)
        {
        }
    }

    // ---- разметка ----

    private UIElement Build()
    {
        AutomationProperties.SetAutomationId(_code, "tsd-scan-input");
        AutomationProperties.SetName(_code, TsdShellStrings.CodeField);
        _code.ToolTip = TsdShellStrings.ScanHint;
        // The context is told while either text field has keyboard focus, and told again when
        // focus leaves.
        _code.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        _code.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
        _code.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Marking Enter handled keeps it from also acting on other controls before the code is
            // submitted.
            e.Handled = true;
            SubmitCode();
        };
        AutomationProperties.SetAutomationId(_qty, "tsd-qty-stepper");
        AutomationProperties.SetName(_qty, TsdShellStrings.Quantity);
        _qty.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        _qty.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
        _qty.ToolTip = TsdShellStrings.Quantity;

        // The quantity field and Add button sit together on the right of the code field.
        var input = TsdUx.Row(_qty, _add);
        var inputRow = TsdUx.Split(_code, input);
        var inputBlock = new StackPanel { Margin = new Thickness(16, 6, 16, 6) };
        inputBlock.Children.Add(TsdUx.Caption(TsdShellStrings.CodeField));
        inputBlock.Children.Add(inputRow);

        // Баннеры и вкладки стоят вне скролла — позиция кнопок не прыгает
        // (docs/app-design/ui/25-tsd.md §«Карта приложений»).
        var head = new StackPanel();
        head.Children.Add(_banners);
        head.Children.Add(_tabs);
        head.Children.Add(_camera);
        head.Children.Add(inputBlock);
        head.Children.Add(_message);
        head.Children.Add(TsdUx.Divider());
        var frame = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(_bottom, Dock.Bottom); // дно ставится до скролла, иначе оно съест всё окно
        frame.Children.Add(head);
        frame.Children.Add(_bottom);
        // The scroll is added last so LastChildFill gives it whatever space the head and bottom
        // bar leave.
        frame.Children.Add(LookupUi.Scroll(_body));

        // Toggles an inline camera into the camera slot, or removes it when one is already shown.
        var cameraButton = TsdUx.IconButton("\uE722", TsdShellStrings.Camera, "tsd-camera-toggle",
            () => _camera.Child = (_camera.Child == null ? LookupUi.InlineCamera(_ctx) : null));
        // Manual refresh: online it refreshes the view and then the session; offline it only
        // reloads base data. Failures are swallowed.
        var refresh = TsdUx.IconButton("\uE72C", TsdShellStrings.Retry, "tsd-cells-refresh", async () =>
        {
            try
            {
                if (Online) { await _c.RefreshViewAsync(); await _c.RefreshAsync(); }
                else await _c.LoadBaseAsync();
            }
            catch (Exception)
            {
            }
        });
        return LookupUi.Scaffold(LookupUi.OpTitle(_ctx.Kind), _ctx.Close, frame, cameraButton, refresh);
    }

    private void SubmitCode()
    {
        // The field is cleared before submitting, so each code is sent once; empty or
        // whitespace-only input is dropped.
        var code = _code.Text.Trim();
        _code.Text = "";
        if (code.Length > 0) _ctx.Hub.SubmitManual(code);
    }

    /// <summary>
    /// Looks in the cache, then in the snapshot (caching a hit), and falls back to the raw id as
    /// the display name. Misses are not cached, so they are looked up again next time.
    /// </summary>
    private string NameOf(string pid) =>
        _products.TryGetValue(pid, out var p) ? p!.Name
        : _ctx.Snapshot.Product(_ctx.Scope, pid) is { } f ? (_products[pid] = f)!.Name : pid;

    /// <summary>Продукт по id — с разбором карточки кэша, не только из имён.</summary>
    private TsdProduct? ProductOf(string pid) =>
        _products.TryGetValue(pid, out var p) ? p
        : _ctx.Snapshot.Product(_ctx.Scope, pid) is { } f ? _products[pid] = f : null;

    private void Say(CellsOutcome o)
    {
        // Signal first, then message: OutcomeText builds the text using NameOf for product names,
        // and the error flag comes from ErrorFeedback.
        _ctx.Feedback(o.Feedback);
        _msg = (CellsScreens.OutcomeText(o, NameOf), ErrorFeedback.Contains(o.Feedback));
        Render();
    }

    /// <summary>Ошибка, не доходящая до контроллера (идентификация скана): сигнал + сообщение экрану.</summary>
    private void Error(TsdScanEventClass fb, string text)
    {
        _ctx.Feedback(fb);
        _msg = (text, true);
        Render();
    }

    // ---- количество ----

    /// <summary>
    /// Количество следующего скана/выбора: поле «Количество» включено настройками и
    /// введено положительное — сколько; иначе 1.
    /// </summary>
    private double TakeQty()
    {
        double qty = 1;
        if (_ctx.Settings.AllowManualQty
            && double.TryParse(_qty.Text.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var typed) && typed > 0)
        {
            qty = typed;
        }

        // Reset happens on every call, even when the typed value was rejected.
        _qty.Text = "1"; // поле сбрасывается на каждый добавленный скан
        return qty;
    }

    // ---- сканы ----

    private async Task OnScanAsync(ScanEvent e)
    {
        // Classification uses the context's options and happens once, before any tab or kind
        // checks.
        var sc = e.Classify(_ctx.ClassifyOptions);
        // Anything but the camera source or manual entry via the code field counts as a scanner
        // read; this flag feeds the cell-scan requirement.
        var fromScanner = e.Source is not (ScanSource.CameraA4 or ScanSource.Manual);
        // Journal write failures from the controller become a blocked signal with the exception's
        // message.
        try
        {
            // Поиск: скан — справка, движения не создаёт.
            if (_tab == Tab.Find)
            {
                // Lookups never change the session, so the Find tab returns here whatever the scan
                // kind.
                await LookupAsync(sc);
                return;
            }

            if (_tab == Tab.Lines)
                _tab = Tab.Work; // отсканированная строка — работа с движениями, а не список

            // Ячейка — всегда ячейка, даже если её код совпал с кодом артикула.
            if (sc.Kind == ScanKind.Cell)
            {
                // The cell code from the label is preferred over the raw code. The label's
                // warehouse id goes to the controller for its check.
                await CellChosenAsync(sc.WhId, sc.CellCode ?? sc.Code, fromScanner);
                return;
            }

            // Incoming documents, about codes and cards are rejected here as non-product codes.
            if (sc.Kind is ScanKind.IncomingDoc or ScanKind.About or ScanKind.Card)
            {
                Error(TsdScanEventClass.Blocked, TsdShellStrings.NotProductCode);
                return;
            }

            // Известная ячейка, введённая вручную, — как ячейка.
            if (!fromScanner && St.View.Active(sc.Code))
            {
                await CellChosenAsync(null, sc.Code, false);
                return;
            }

            // Артикул — через общий распознаватель кодов.
            switch (CodeResolver.Resolve(_ctx.Snapshot, _ctx.Scope, sc))
            {
                case CodeMatch.Product m:
                    // An incomplete match gives a warning signal but is still accepted as the
                    // product.
                    if (m.ScanClass.Incomplete == true) _ctx.Feedback(TsdScanEventClass.Warning);
                    // Количество поля действует, если сам код не несёт количества и не является маркировкой.
                    ProductChosen(m.Item, m.MarkingCode == null ? m.Qty ?? TakeQty() : 1, m.MarkingCode);
                    break;
                case CodeMatch.Unknown u:
                    Error(TsdScanEventClass.NotFound, TsdShellStrings.UnknownCode(u.Code));
                    break;
                case CodeMatch.Ambiguous a:
                    Error(TsdScanEventClass.Blocked, TsdShellStrings.SeveralProducts(string.Join(", ", a.Products.Select(p => p.Name))));
                    break;
                case CodeMatch.Label:
                    Error(TsdScanEventClass.Blocked, TsdShellStrings.NotProductCode);
                    break;
                default:
                    Error(TsdScanEventClass.Blocked, TsdShellStrings.BadScan);
                    break;
            }
        }
        catch (JournalWriteException x)
        {
            // The journal error text is shown as is, with a blocked signal.
            Error(TsdScanEventClass.Blocked, x.Message);
        }
    }

    /// <summary>Ячейка назначения. <paramref name="labelWh"/> — склад из её метки.</summary>
    private async Task CellChosenAsync(string? labelWh, string cell, bool scanned)
    {
        // The chosen cell is handled in one of two ways, depending on whether "move all" is armed.
        CellsOutcome o;
        if (_moveAllArmed)
        {
            // «Взять всё» переносит весь остаток ячейки.
            o = await _c.MoveAllAsync(labelWh, cell, scanned, CellsScreens.RequireCellScan(_ctx),
                ProductOf);
            // Disarms on success and on a "scan required" result. Other errors keep it armed so
            // the operator can choose a different target without re-arming.
            if (!ErrorFeedback.Contains(o.Feedback) || o.Msg == CellsMsg.ScanRequired) _moveAllArmed = false;
        }
        else
        {
            // Normal path: the cell acts on the pending product or sets the source, as the
            // controller decides, with the scan requirement from settings.
            o = await _c.CellAsync(labelWh, cell, scanned, CellsScreens.RequireCellScan(_ctx));
        }

        Say(o);
    }

    /// <summary>
    /// Caches the product for names and disarms "move all", because a product choice replaces
    /// whole-cell moving.
    /// </summary>
    private void ProductChosen(TsdProduct p, double qty, string? marking)
    {
        _products[p.Id] = p;
        _moveAllArmed = false;
        Say(_c.Product(p, qty, marking));
    }

    // ---- поиск ----

    /// <summary>
    /// Справка по складу из задела, уточняемая ответом <c>.../cells/where</c>.
    /// Ячейка — её содержимое, артикул — все его ячейки и нераспределённый остаток.
    /// </summary>
    private async Task LookupAsync(ScanClass sc)
    {
        if (sc.Kind == ScanKind.Cell)
        {
            var cell = sc.CellCode ?? sc.Code;
            // Чужой склад здесь не показывается.
            if (sc.WhId is not null && sc.WhId != _ctx.Who.WarehouseId)
            {
                Error(TsdScanEventClass.CellWrong, CellsStrings.OtherWarehouse);
                return;
            }

            // The placeholder from the local view is shown immediately with an Ok signal, and any
            // old message is cleared.
            _find = new FindResult.Cell(cell, St.View.ItemsIn(cell), Fresh: false);
            _ctx.Feedback(TsdScanEventClass.Ok);
            _msg = null;
            Render();
            // The server is asked only online. Offline or any non-Ok result leaves the placeholder
            // and its "from copy" hint in place.
            if (Online && await _backend.WhereAsync(_ctx.Who.WarehouseId,
                    new Dictionary<string, string> { ["cell"] = cell }) is TsdApiResult<JsonObject>.Ok ok)
            {
                var items = new List<ProductQty>();
                // Items without a productId are skipped, and a missing qty counts as 0.
                foreach (var n in TsdJson.Arr(ok.Value, "items")?.ToArray() ?? [])
                    if (n is JsonObject o && TsdJson.Str(o, "productId") is { } pid)
                        items.Add(new ProductQty(pid, TsdJson.Num(o, "qty") ?? 0));
                _find = new FindResult.Cell(cell, items, Fresh: true);
                Render();
            }

            return;
        }

        // Product codes resolve with the same resolver as on the Work tab, and the error cases
        // match it.
        switch (CodeResolver.Resolve(_ctx.Snapshot, _ctx.Scope, sc))
        {
            case CodeMatch.Product m:
            {
                var p = m.Item;
                _products[p.Id] = p;
                // Placeholder: cells and unplaced quantity from the local view, stock from the
                // snapshot.
                _find = new FindResult.Product(p, St.View.CellsOf(p.Id), St.View.UnplacedOf(p.Id), _ctx.Snapshot.Stock(_ctx.Scope, p.Id), Fresh: false);
                _ctx.Feedback(TsdScanEventClass.Ok);
                _msg = null;
                Render();
                // The answer is used only if it has a "products" object with an entry under this
                // product's id; otherwise the placeholder stays.
                if (Online && await _backend.WhereAsync(_ctx.Who.WarehouseId,
                        new Dictionary<string, string> { ["productId"] = p.Id }) is TsdApiResult<JsonObject>.Ok ok
                    && TsdJson.Obj(TsdJson.Obj(ok.Value, "products"), p.Id) is { } pp)
                {
                    var cells = new List<CellQty>();
                    // Cells without a code are skipped, and a missing qty counts as 0.
                    foreach (var n in TsdJson.Arr(pp, "cells")?.ToArray() ?? [])
                        if (n is JsonObject o && TsdJson.Str(o, "code") is { } c)
                            cells.Add(new CellQty(c, TsdJson.Num(o, "qty") ?? 0));
                    // A missing unplaced value counts as 0. A missing stock stays null, so no
                    // stock line is drawn.
                    _find = new FindResult.Product(p, cells, TsdJson.Num(pp, "unplaced") ?? 0, TsdJson.Num(pp, "stock"), Fresh: true);
                    Render();
                }

                break;
            }
            case CodeMatch.Unknown u:
                Error(TsdScanEventClass.NotFound, TsdShellStrings.UnknownCode(u.Code));
                break;
            case CodeMatch.Ambiguous a:
                Error(TsdScanEventClass.Blocked, TsdShellStrings.SeveralProducts(string.Join(", ", a.Products.Select(x => x.Name))));
                break;
            case CodeMatch.Label:
                Error(TsdScanEventClass.Blocked, TsdShellStrings.NotProductCode);
                break;
            default:
                Error(TsdScanEventClass.Blocked, TsdShellStrings.BadScan);
                break;
        }
    }

    // ---- вывод ----

    private async Task FinishAsync()
    {
        string? sid = St.SessionId;
        // Without a session there is nothing to submit or post, and busy is never set.
        if (sid is null) return;

        // Busy is set and drawn before any await, so the finish button is already disabled while
        // submit and post run.
        _busy = true;
        var successMsg = _putaway ? CellsStrings.PostedPutaway : CellsStrings.PostedRelocation;
        Render();
        try
        {
            // An open session is submitted first; a session that is already submitted goes
            // straight to posting.
            if (St.Status == TsdSessionStatus.Open) await _c.SubmitAsync();

            var session = _ctx.Client.Session(_ctx.Who, sid);
            // If no local session record is found, the method returns. The finally block still
            // clears busy and redraws, keeping the previous message.
            if (session is null) return;

            if (!Online)
            {
                // Подписали без сети: уйдёт при восстановлении сети — без ложного «принят».
                _msg = (CellsStrings.SubmittedOffline, false);
                return;
            }
            AwaitOutcome? oc;
            try
            {
                // Posts a copy of the session with Rev set to 0; the stored session record itself
                // is left unchanged.
                oc = await _ctx.PostAsync(session with { Rev = 0 }, false);
            }
            catch (Exception)
            {
                // A thrown post becomes null, which lands in the default branch as
                // PostFailed("?").
                oc = null; // таймаут/обрыв
            }

            // Mapping: Applied → success; "forbidden" → submitted-for-post notice, not an error;
            // the two cell codes → their own error texts; other codes → PostFailed with the code;
            // Pending → needs network.
            _msg = oc switch
            {
                AwaitOutcome.Applied => (successMsg, false),
                AwaitOutcome.Rejected r => r.Code switch
                {
                    "forbidden" => (CellsStrings.SubmittedForPost, false),
                    "cell_required" => (CellsStrings.PostCellRequired, true),
                    "cell_unknown" => (CellsStrings.PostCellUnknown, true),
                    _ => (TsdShellStrings.PostFailed(r.Code), true),
                },
                AwaitOutcome.Pending => (TsdShellStrings.PostNeedsNetwork, true),
                _ => (TsdShellStrings.PostFailed(oc?.ToString() ?? "?"), true),
            };

            // After a successful post, the view and session are refreshed about 4 s later on the
            // default scheduler, with failures swallowed.
            if (oc is AwaitOutcome.Applied)
            {
                _ = Task.Delay(4000).ContinueWith(async _ =>
                {
                    try { await _c.RefreshViewAsync(); await _c.RefreshAsync(); }
                    catch (Exception)
                    {
                    }
                }, TaskScheduler.Default);
            }
        }
        catch (JournalWriteException x)
        {
            _msg = (x.Message, true);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the button is always
            // re-enabled.
            _busy = false;
            Render();
        }
    }

    private async Task ConfirmCancelAsync()
    {
        // Cancelling needs explicit confirmation; declining leaves the session and screen
        // untouched.
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this, TsdShellStrings.CancelSession,
                TsdShellStrings.CancelConfirm, TsdShellStrings.Yes))
            return;

        // The session is cancelled before the screen closes, so the close happens after the cancel
        // request completes.
        await _c.CancelAsync();
        _ctx.Close();
    }

    // ---- отрисовка ----

    private void Render()
    {
        var st = St;
        // The session record comes from the local client and is null when there is no session id
        // or no record.
        var session = st.SessionId is { } sid ? _ctx.Client.Session(_ctx.Who, sid) : null;
        // If the session became Posted while the message still said "needs network" or "submitted
        // offline", the message switches to the success text. This covers posts that completed
        // later through sync.
        if (st.Status == TsdSessionStatus.Posted && _msg is var (prev, _)
            && (prev == TsdShellStrings.PostNeedsNetwork || prev == CellsStrings.SubmittedOffline))
        {
            _msg = (_putaway ? CellsStrings.PostedPutaway : CellsStrings.PostedRelocation, false);
        }

        // Banners are rebuilt on every render: local session error, offline, submitted, and no
        // cell layout, in that order.
        _banners.Children.Clear();
        if (session?.Error is { } localError)
            _banners.Children.Add(Chip(TsdShellStrings.SessionErrorText(localError), StatusTone.Danger));
        if (!Online) _banners.Children.Add(Chip(TsdShellStrings.Offline, StatusTone.Warning));
        if (st.Status == TsdSessionStatus.Submitted)
        {
            // The submitted-for-post text appears only when CanPost is explicitly false; a null
            // CanPost gets the generic submitted note.
            _banners.Children.Add(Chip(st.CanPost == false ? CellsStrings.SubmittedForPost
                : TsdShellStrings.SubmittedNote, StatusTone.Info));
        }

        if (st.View.IsEmpty)
            _banners.Children.Add(Chip(CellsStrings.NoLayout, StatusTone.Warning, "tsd-cells-no-layout"));

        _tabs.Children.Clear();
        // Tabs are recreated each time so the selected state and the line count on the Lines tab
        // stay current.
        _tabs.Children.Add(TsdUx.Chip(_putaway ? CellsStrings.TabPutaway : CellsStrings.TabMove,
            _tab == Tab.Work, "tsd-cells-tab-work", () => SetTab(Tab.Work)));
        _tabs.Children.Add(TsdUx.Chip(CellsStrings.TabLines(st.Moves.Count),
            _tab == Tab.Lines, "tsd-cells-tab-lines", () => SetTab(Tab.Lines)));
        _tabs.Children.Add(TsdUx.Chip(CellsStrings.TabFind,
            _tab == Tab.Find, "tsd-cells-tab-find", () =>
            {
                // Entering Find clears the message, since leftover work messages do not apply to
                // lookups.
                _msg = null;
                SetTab(Tab.Find);
            }));

        // On a closed session, input is disabled on Work and Lines, but stays enabled on Find.
        var closed = st.Closed && _tab != Tab.Find; // поиск работает и после закрытия
        _code.IsEnabled = !closed;
        _add.IsEnabled = !closed;
        _qty.IsEnabled = !closed;
        // The quantity field shows only on the Work tab, and only when settings allow manual
        // quantity.
        _qty.Visibility = _ctx.Settings.AllowManualQty && _tab == Tab.Work ? Visibility.Visible : Visibility.Collapsed;
        _message.Visibility = _msg is null ? Visibility.Collapsed : Visibility.Visible;
        if (_msg is var (text, err))
        {
            _message.Text = text;
            // Errors get a fixed foreground; otherwise ClearValue restores the styled colour
            // instead of setting one.
            if (err) _message.Foreground = TsdUx.Argb(0xFFDC2626u, 1f);
            else _message.ClearValue(TextBlock.ForegroundProperty);
            AutomationProperties.SetName(_message, text);
        }

        // The body is cleared and only the active tab is drawn; Find is the default branch.
        _body.Children.Clear();
        switch (_tab)
        {
            case Tab.Work: RenderWork(st); break;
            case Tab.Lines: RenderLines(st); break;
            default: RenderFind(); break;
        }

        RenderBottom(st);
    }

    private void SetTab(Tab t)
    {
        // Switching tabs keeps the message; only the Find chip clears it.
        _tab = t;
        Render();
    }

    /// <summary>Бейдж состояния (<c>25-tsd.md</c> §Активная сессия): те же тон-токены, что <c>06-ui-base.md</c> §5.5.</summary>
    private static UIElement Chip(string text, StatusTone tone, string? testId = null)
    {
        // Chips are left-aligned so each banner takes only the width of its text.
        var chip = new StatusChip
        {
            Label = text,
            Tone = tone,
            Margin = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        if (testId != null) AutomationProperties.SetAutomationId(chip, testId);
        return chip;
    }

    /// <summary>
    /// Нижняя полоса всегда видна, стоит вне скролла (docs/app-design/ui/25-tsd.md
    /// §«Карта приложений», Полоса действий).
    /// </summary>
    private void RenderBottom(CellsState st)
    {
        // The bar is rebuilt each render: cancel or reopen on the left, finish or post on the
        // right.
        _bottom.Children.Clear();
        // Cancel is offered only while the session is open, and it is disabled until a session id
        // exists.
        if (st.Status == TsdSessionStatus.Open)
        {
            var cancelBtn = TsdUx.Button(TsdShellStrings.CancelSession,
                "tsd-session-cancel", () => _ = ConfirmCancelAsync(), enabled: st.SessionId != null);
            DockPanel.SetDock(cancelBtn, Dock.Left);
            _bottom.Children.Add(cancelBtn);
        }
        else if (st.Status == TsdSessionStatus.Submitted && st.CanReopen == true)
        {
            // Reopen appears only for a submitted session whose CanReopen is explicitly true; its
            // task is not awaited.
            var reopenBtn = TsdUx.Button(CellsStrings.Reopen, "tsd-session-reopen",
                () =>
                {
                    _ = _c.ReopenAsync();
                });
            DockPanel.SetDock(reopenBtn, Dock.Left);
            _bottom.Children.Add(reopenBtn);
        }

        // A closed session gets no finish button at all.
        if (!st.Closed)
        {
            // The label reads "Post" once the session is submitted, and "Finish" while it is still
            // open.
            var finishBtn = TsdUx.Button(st.Status == TsdSessionStatus.Submitted
                    ? TsdShellStrings.Post : CellsStrings.Finish,
                "tsd-cells-finish", () => _ = FinishAsync(),
                ButtonKind.Primary,
                enabled: !_busy && st.SessionId != null && st.Moves.Count > 0 && (st.Status == TsdSessionStatus.Open || Online));
            DockPanel.SetDock(finishBtn, Dock.Right);
            _bottom.Children.Add(finishBtn);
        }
    }

    private void Add(UIElement e) => _body.Children.Add(e);

    private static TextBlock Hint(string text, string testId)
    {
        // Hints carry an automation name equal to their text.
        var t = TsdUx.Muted(text);
        t.Margin = new Thickness(16, 8, 16, 8);
        AutomationProperties.SetAutomationId(t, testId);
        AutomationProperties.SetName(t, text);
        return t;
    }

    private static TextBlock Section(string text)
    {
        var t = TsdUx.Section(text);
        t.Margin = new Thickness(16, 10, 16, 2);
        return t;
    }

    /// <summary>
    /// Строка списка: название слева, количество справа; с действием — кнопка-карточка.
    /// </summary>
    private static UIElement ProductRow(string name, string detail, string testId, Action? onClick)
    {
        var meta = TsdUx.Text(name, "Garvora.Text.Body", bold: true);
        var qty = TsdUx.Text(detail, "Garvora.Text.Body", null, true, false);
        qty.Margin = new Thickness(8, 0, 0, 0);
        var row = TsdUx.Split(meta, qty);
        // With an action, the row becomes a tappable card; without one, it is a static group with
        // wider margins.
        if (onClick != null)
        {
            var cell = TsdUx.CardButton(row, testId, name, onClick);
            cell.Margin = new Thickness(12, 2, 12, 2);
            return cell;
        }

        row.Margin = new Thickness(16, 8, 16, 8);
        return TsdUx.Group(testId, row, name);
    }

    // ---- вкладка «Работа» ----

    private void RenderWork(CellsState st)
    {
        // The Work tab shows the relocation source, then either the pending product card or the
        // next step for the current mode.
        var view = st.View;
        // When a cell scan is required, cells can only be chosen by scanning, so suggestion and
        // cell rows are drawn without tap actions.
        var byScan = CellsScreens.RequireCellScan(_ctx); // выбор ячейки — только сканом

        // Relocation starts from a source cell; putaway has no source step.
        if (!_putaway)
        {
            if (st.From is null)
            {
                Add(Hint(CellsStrings.ScanFromFirst, "tsd-cells-step-from"));
            }
            else
            {
                var fromText = TsdUx.Text(CellsStrings.FromCell(st.From), "Garvora.Text.Title", bold: true);
                // Change clears the source, disarms "move all" and the message, and stays enabled
                // only while the session is open.
                var swap = LookupUi.TextButton(CellsStrings.Change, null, () =>
                {
                    _c.ClearFrom();
                    _moveAllArmed = false;
                    _msg = null;
                    Render();
                }, enabled: !st.Closed);
                var row = TsdUx.Split(fromText, swap);
                row.Margin = new Thickness(16, 6, 16, 6);
                Add(TsdUx.Group("tsd-cells-from", row, CellsStrings.FromCell(st.From)));
            }
        }

        // A pending product means the next cell chosen is its target.
        var p = st.Product;
        if (p is not null)
        {
            var panel = new StackPanel();
            panel.Children.Add(TsdUx.Text(p.Name, "Garvora.Text.Title", bold: true));
            var qtyText = TsdUx.Text($"{CellsMath.FmtQty(st.Qty)} {p.Unit}", "Garvora.Text.Body", bold: true);
            qtyText.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(qtyText, "tsd-cells-pending-qty");
            AutomationProperties.SetName(qtyText, qtyText.Text);
            UIElement pendingQty = qtyText;
            // The ±1 buttons appear only when no marking codes were scanned for the product; −1 is
            // disabled at 1, so it never goes below 1.
            if (st.Codes.Count == 0)
            {
                pendingQty = TsdUx.Split(qtyText, TsdUx.Row(
                    LookupUi.TextButton("−1", null, () => _c.SetQty(st.Qty - 1), enabled: st.Qty > 1),
                    LookupUi.TextButton("+1", null, () => _c.SetQty(st.Qty + 1))));
            }

            panel.Children.Add(pendingQty);

            // Сколько ещё лежит в исходной ячейке (при размещении — сколько не размещено).
            double have;
            // Putaway takes the unplaced quantity; relocation takes what is in the source cell;
            // with no source, there is nothing to take.
            if (_putaway) have = view.UnplacedOf(p.Id);
            else if (st.From is { } fromCell) have = view.InCell(p.Id, fromCell);
            else have = 0;

            // Example: 5 left and 1 pending shows "take all 5", which sets the quantity to 5. With
            // 5 pending it is hidden, and the 1e-9 margin absorbs rounding.
            if (st.Codes.Count == 0 && have > st.Qty + 1e-9)
            {
                var takeAll = LookupUi.TextButton(
                    _putaway ? CellsStrings.TakeAllUnplaced(CellsMath.FmtQty(have))
                        : CellsStrings.TakeAllInCell(CellsMath.FmtQty(have)),
                    "tsd-cells-take-all", () => _c.SetQty(have));
                takeAll.HorizontalAlignment = HorizontalAlignment.Left;
                panel.Children.Add(takeAll);
            }

            panel.Children.Add(TsdUx.Caption(byScan ? CellsStrings.ScanTargetCell
                : CellsStrings.ScanOrPickTargetCell));
            // Clearing the product keeps the source cell and only drops the pending product and
            // the message.
            var clear = LookupUi.TextButton(CellsStrings.ClearProduct, null, () =>
            {
                _c.ClearProduct();
                _msg = null;
                Render();
            });
            clear.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(clear);
            // Выбранный артикул — плашкой: граница, фон, скругление 10, поля 12.
            var card = new Border
            {
                Child = panel,
                Padding = new Thickness(12),
                Margin = new Thickness(16, 6, 16, 6),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
            };
            card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
            card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
            Add(TsdUx.Group("tsd-cells-pending", card, p.Name));

            // Подсказки ячеек для артикула из снимка.
            var sugg = CellSuggest.ForProduct(view, p.Id, st.Qty, st.From);
            if (sugg.Count > 0)
                Add(Section(CellsStrings.Suggestions));
            foreach (var s in sugg)
            {
                // Each suggestion says either how much is already there or that the cell is empty,
                // with an over-capacity note drawn in a warning colour.
                var meta = (s.Kind == SuggestKind.HasProduct ? CellsStrings.AlreadyHere(CellsMath.FmtQty(s.Here))
                               : CellsStrings.EmptyCell)
                    + (s.OverCapacity ? " · " + CellsStrings.OverCapacity : "");
                var code = TsdUx.Text(s.Code, "Garvora.Text.Body", null, true, false);
                code.Width = 120;
                var metaText = s.OverCapacity ? LookupUi.Colored(meta, 0xFFD97706u, null, false) : TsdUx.Caption(meta);
                var content = TsdUx.Row(code, metaText);
                var c = s.Code;
                // Suggestions can be tapped only when settings do not require scanning; tapping
                // counts as a non-scanned cell choice.
                if (!byScan)
                {
                    var btn = TsdUx.CardButton(content, $"tsd-cells-suggest-{s.Code}", s.Code,
                        () => PickCellAsync(c));
                    btn.Margin = new Thickness(12, 2, 12, 2);
                    Add(btn);
                }
                else
                {
                    content.Margin = new Thickness(16, 8, 16, 8);
                    Add(TsdUx.Group($"tsd-cells-suggest-{s.Code}", content, s.Code));
                }
            }

            // The no-suggestions hint is skipped when there is no layout, because the banner
            // already covers that case.
            if (sugg.Count == 0 && !view.IsEmpty)
                Add(Hint(CellsStrings.NoSuggestions, "tsd-cells-no-suggest"));
        }
        else if (_putaway)
        {
            // Putaway with no product shows, in order, the last used cell, the receipt handoff and
            // the unplaced list.
            Add(Hint(CellsStrings.ScanProductFirst, "tsd-cells-step-product"));

            if (st.LastCell is { } last)
                Add(CellContents(last, view.ItemsIn(last)));

            // Что пришло с приёмки и сколько из этого ещё не размещено.
            if (_handoff is { Items.Count: > 0 } h)
            {
                Add(Section(CellsStrings.FromReceipt));
                foreach (var (pid, received) in h.Items.OrderBy(kv => NameOf(kv.Key), StringComparer.CurrentCulture))
                {
                    // Example: received 10 with 4 still unplaced leaves 4. If the unplaced list is
                    // empty in the view, the full received amount is shown.
                    var left = view.Unplaced.Count == 0 ? received : Math.Min(received, view.UnplacedOf(pid));
                    var id = pid;
                    Add(ProductRow(NameOf(pid), CellsStrings.ReceivedLeft(CellsMath.FmtQty(received), CellsMath.FmtQty(left)),
                        $"tsd-cells-handoff-{pid}", st.Closed || left <= 1e-9 ? null : () => PickProduct(id, left)));
                }
            }

            var unplaced = view.UnplacedList();
            Add(Section(CellsStrings.UnplacedTitle(unplaced.Count)));
            if (unplaced.Count == 0)
                Add(Hint(CellsStrings.AllPlaced, "tsd-cells-all-placed"));
            // At most 500 unplaced rows are drawn.
            foreach (var u in unplaced.Take(500))
            {
                var id = u.ProductId;
                // Loop values are copied into locals so each row's handler picks its own product
                // and quantity.
                var pick = u.Qty;
                Add(ProductRow(NameOf(u.ProductId), CellsStrings.UnplacedQty(CellsMath.FmtQty(u.Qty)),
                    $"tsd-cells-unplaced-{u.ProductId}",
                    st.Closed ? null : () => PickProduct(id, pick)));
            }
        }
        else
        {
            if (st.From is { } fromCell)
            {
                var content = view.ItemsIn(fromCell);
                // One button toggles arming; it is disabled on a closed session or an empty source
                // cell.
                var moveAll = TsdUx.Button(_moveAllArmed ? CellsStrings.MoveAllCancel
                        : CellsStrings.MoveAll(fromCell),
                    "tsd-cells-move-all", () =>
                    {
                        _moveAllArmed = !_moveAllArmed;
                        // Arming shows a hint naming the source cell; disarming clears the
                        // message.
                        _msg = _moveAllArmed ? (CellsStrings.MoveAllHint(St.From ?? ""), false) : null; // отмена переключателя не несёт совета к цели
                        Render();
                    }, enabled: !st.Closed && content.Count > 0);
                moveAll.HorizontalAlignment = HorizontalAlignment.Left; // кнопка не во всю ширину
                moveAll.Margin = new Thickness(16, 4, 16, 4);
                Add(moveAll);
                Add(Section(CellsStrings.InCellTitle(fromCell)));
                if (content.Count == 0)
                    Add(Hint(CellsStrings.NothingInCell(fromCell), "tsd-cells-from-empty"));
                // Picking a row from the source cell takes the product with the full quantity held
                // there.
                foreach (var entry in content)
                {
                    var id = entry.ProductId;
                    var qty = entry.Qty;
                    Add(ProductRow(NameOf(entry.ProductId), CellsMath.FmtQty(entry.Qty), $"tsd-cells-from-{entry.ProductId}",
                        st.Closed ? null : () => PickProduct(id, qty)));
                }
            }
            else if (!byScan)
            {
                // Without a source cell, and when tapping is allowed, occupied cells are listed in
                // route order, skipping near-zero occupancy, up to 300.
                var occupied = view.Route().Where(c => view.Occupancy(c.Code) > 1e-9).Take(300).ToList();
                if (occupied.Count > 0)
                    Add(Section(CellsStrings.FilledCells));
                foreach (var c in occupied)
                {
                    var code = c.Code;
                    Add(ProductRow(c.Code, CellsStrings.UnitsInCell(CellsMath.FmtQty(view.Occupancy(c.Code))),
                        $"tsd-cells-pick-{c.Code}",
                        st.Closed ? null : () => PickCellAsync(code)));
                }
            }
        }

        // The anchor group is inserted at index 0 so it comes before all Work content, whatever
        // was added above.
        _body.Children.Insert(0, TsdUx.Group("tsd-cells-work", new Border { Height = 0 })); // якорь
    }

    /// <summary>
    /// Tapped cells count as not scanned; a journal error is shown as a message instead of escaping
    /// the click handler.
    /// </summary>
    private async Task PickCellAsync(string cell)
    {
        try
        {
            await CellChosenAsync(null, cell, false);
        }
        catch (JournalWriteException x)
        {
            _msg = (x.Message, true);
            Render();
        }
    }

    private void PickProduct(string pid, double qty)
    {
        // If the product cannot be found in the cache or snapshot, the pick does nothing.
        if (ProductOf(pid) is { } p) ProductChosen(p, qty, null);
    }

    // ---- вкладка «Строки» ----

    private void RenderLines(CellsState st)
    {
        // Pending lines are counted, and only the first rejected line is reported.
        var pending = st.Lines.Count(l => l.Pending);
        var rejected = st.Lines.FirstOrDefault(l => l.Rejected);

        // Undo is offered while lines exist and the session is open; a false result shows "nothing
        // to undo" as information.
        var undo = LookupUi.TextButton(TsdShellStrings.UndoLast, "tsd-cells-undo", async () =>
        {
            if (!await _c.UndoAsync())
            {
                _msg = (CellsStrings.NothingToUndo, false);
                Render();
            }
        }, enabled: !st.Closed && st.Lines.Count > 0);
        var head = TsdUx.Split(TsdUx.Text(TsdShellStrings.LinesCount(st.Lines.Count),
            "Garvora.Text.Body", null, true, true), undo);
        head.Margin = new Thickness(16, 4, 16, 4);
        Add(head);

        if (pending > 0)
        {
            var p = LookupUi.Colored(CellsStrings.PendingLines(pending), 0xFFD97706u, null, false);
            p.Margin = new Thickness(16, 0, 16, 0);
            Add(p);
        }

        if (rejected is not null)
        {
            var r = LookupUi.Colored(TsdShellStrings.LineRejected(rejected.RejectCode ?? "?"), 0xFFDC2626u, null, false);
            r.Margin = new Thickness(16, 0, 16, 0);
            Add(r);
        }

        Add(TsdUx.Divider());

        if (st.Moves.Count == 0)
            Add(Hint(TsdShellStrings.EmptyLines, "tsd-cells-no-lines"));

        foreach (var m in st.Moves)
        {
            var col = new StackPanel();
            col.Children.Add(TsdUx.Text(NameOf(m.ProductId), "Garvora.Text.Body", bold: true));
            col.Children.Add(TsdUx.Caption(
                $"{(m.From.Length == 0 ? CellsStrings.UnplacedShort : m.From)} → {(m.To.Length == 0 ? CellsStrings.UnplacedShort : m.To)}"));
            var qty = TsdUx.Text(CellsMath.FmtQty(m.Qty), "Garvora.Text.Body", null, true, false);
            var row = TsdUx.Split(col, qty);
            row.Margin = new Thickness(16, 8, 16, 8);
            // The automation id combines product and target cell, so moves of one product to
            // different cells get different ids.
            Add(TsdUx.Group($"tsd-cells-move-{m.ProductId}-{m.To}", row, NameOf(m.ProductId)));
        }
    }

    // ---- вкладка «Поиск» ----

    private void RenderFind()
    {
        // The anchor comes first on this tab, whatever follows.
        Add(TsdUx.Group("tsd-cells-find", new Border { Height = 0 })); // якорь вкладки

        switch (_find)
        {
            case null:
                Add(Hint(CellsStrings.FindHint, "tsd-cells-find-hint"));
                break;

            case FindResult.Cell c:
                Add(CellContents(c.Code, c.Items));
                // Not fresh means the server answer has not arrived or was not received, so the
                // data shown is the local copy.
                if (!c.Fresh)
                    Add(Hint(CellsStrings.FromCopy, "tsd-cells-find-copy"));
                break;

            case FindResult.Product p:
            {
                var head = new StackPanel { Margin = new Thickness(16, 8, 16, 8) };
                head.Children.Add(TsdUx.Text(p.Item.Name, "Garvora.Text.Title", bold: true));
                if (p.Stock is { } stock)
                    head.Children.Add(TsdUx.Caption(CellsStrings.StockTotal(CellsMath.FmtQty(stock))));
                Add(TsdUx.Group("tsd-cells-find-product", head, p.Item.Name));

                if (p.Cells.Count == 0)
                    Add(Hint(CellsStrings.NotInCells, "tsd-cells-find-none"));
                foreach (var q in p.Cells)
                {
                    var row = TsdUx.Split(TsdUx.Text(q.Code, "Garvora.Text.Body", null, true, true),
                        TsdUx.Text(CellsMath.FmtQty(q.Qty), "Garvora.Text.Body", null, false, false));
                    row.Margin = new Thickness(16, 6, 16, 6);
                    Add(TsdUx.Group($"tsd-cells-where-{q.Code}", row, q.Code));
                }

                // Unplaced quantity is shown only above the 1e-9 tolerance, so rounding residue is
                // hidden.
                if (p.Unplaced > 1e-9)
                {
                    var row = TsdUx.Split(TsdUx.Text(CellsStrings.UnplacedShort, "Garvora.Text.Body", bold: true),
                        TsdUx.Text(CellsMath.FmtQty(p.Unplaced), "Garvora.Text.Body", null, false, false));
                    row.Margin = new Thickness(16, 6, 16, 6);
                    Add(TsdUx.Group("tsd-cells-where-unplaced", row, CellsStrings.UnplacedShort));
                }

                if (!p.Fresh)
                    Add(Hint(CellsStrings.FromCopy, "tsd-cells-find-copy"));
                break;
            }
        }
    }

    /// <summary>
    /// Shared by the putaway last-cell block and the Find tab; an empty list shows the empty-cell
    /// caption.
    /// </summary>
    private UIElement CellContents(string code, IReadOnlyList<ProductQty> items)
    {
        var panel = new StackPanel { Margin = new Thickness(16, 6, 16, 6) };
        panel.Children.Add(TsdUx.Text(CellsStrings.InCellTitle(code), "Garvora.Text.Body", null, true, true));
        if (items.Count == 0)
            panel.Children.Add(TsdUx.Caption(CellsStrings.CellEmpty));
        foreach (var i in items)
        {
            // Product names go through NameOf, so unknown products are shown by their id.
            panel.Children.Add(TsdUx.Split(TsdUx.Text(NameOf(i.ProductId), "Garvora.Text.Body", null, false, false),
                TsdUx.Text(CellsMath.FmtQty(i.Qty), "Garvora.Text.Body", null, false, false)));
        }

        return TsdUx.Group($"tsd-cells-contents-{code}", panel, CellsStrings.InCellTitle(code));
    }
}
