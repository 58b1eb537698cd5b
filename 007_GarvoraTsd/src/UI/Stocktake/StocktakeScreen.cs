/*
 * Runs the stocktake screen of a handheld terminal: before a session it lists open stocktakes to
 * join and a form to start a new one, and inside a session it records scans, manual counts,
 * recounts and code bindings through StocktakeController. Every visible part is rebuilt by Render
 * from the controller's StState plus a few screen-local fields. Controller Changed events, client
 * changes and a two-second timer go through QueueRender, which skips the rebuild while Fingerprint
 * matches the last drawn frame. User actions change state, await the controller inside Guarded or
 * Safe, then call Render directly. Scanner input reaches OnScanAsync only while the screen is
 * loaded and holds the hub claim.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Garvora.Scan;
using Garvora.Scan.Camera;
using Garvora.Scan.Classify;
using Garvora.Scan.Windows.Camera;
using Garvora.Sync;
using Garvora.Tsd;
using Garvora.Tsd.Lookup;
using Garvora.Tsd.Moves;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Stocktake;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Garvora.Print.Render;
using ZXing.QrCode.Internal;

namespace Garvora.Tsd.UI.Stocktake;

// Экран инвентаризации: одна сессия, несколько терминалов считают параллельно;
// остаток, расхождения и задания на пересчёт — в отдельных вкладках.
public sealed class StocktakeScreen : UserControl
{
    /// <summary>
    /// The session tabs. Only Count shows the scan inputs; _tab is screen-local and is not part of
    /// Fingerprint, so SetTab renders directly.
    /// </summary>
    private enum Tab { Count, Remaining, Diff, Recount }

    // Цвета текста: Danger (#C62828) и Warning (#E65100).
    private const uint Danger = 0xFFC62828u;
    private const uint Warning = 0xFFE65100u;

    /// <summary>
    /// Operation context shared with the shell: user, local client, API, settings, feedback signals
    /// and the scanner hub.
    /// </summary>
    private readonly TsdOperationContext _ctx;
    /// <summary>
    /// Owns all session state read through St. Every mutation and refresh goes through this
    /// controller.
    /// </summary>
    private readonly StocktakeController _c;
    /// <summary>
    /// Classifies single scans and multiscan batches. It reads the catalog through a delegate, so
    /// it sees the catalog the controller currently holds.
    /// </summary>
    private readonly StocktakeScan _scan;

    /// <summary>
    /// Toolbar buttons passed to the scaffold; only RenderSession fills them.
    /// </summary>
    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _header = new() { Margin = new Thickness(16, 4, 16, 0) };
    private readonly StackPanel _status = new();
    /// <summary>
    /// Zone and cell line. The action buttons are docked right and the label fills the rest.
    /// </summary>
    private readonly DockPanel _zoneRow = new() { LastChildFill = true,
        Margin = new Thickness(0, 2, 0, 2) };
    /// <summary>
    /// Host for the inline camera. Its Child stays as it is across renders; it is cleared only when
    /// the session is closed, on the start page and before multiscan.
    /// </summary>
    private readonly Border _camera = new();
    private readonly WrapPanel _tabs = new() { Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Holds the current _msg line, with an optional bind button.
    /// </summary>
    private readonly StackPanel _msgHost = new();
    /// <summary>
    /// Code field, quantity field and name suggestions. These elements are built once and only
    /// shown or hidden, so typed text survives Render.
    /// </summary>
    private readonly StackPanel _inputs = new();
    private readonly StackPanel _body = new() { Margin = new Thickness(16, 0, 16, 8) };
    /// <summary>
    /// Bottom bar with cancel docked left and submit, post or reopen docked right.
    /// </summary>
    private readonly DockPanel _bottom = new() { LastChildFill = false,
        Margin = new Thickness(12) };
    /// <summary>
    /// Drives TickAsync. At this interval, every eighth tick comes to one server refresh about
    /// every 16 seconds.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
        { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// Manual quantity for the next scan. TakeQty reads it and resets it to "1" on each use.
    /// </summary>
    private readonly TextBox _qty;
    private readonly UIElement _qtyPanel;
    private readonly TextBox _code;
    /// <summary>
    /// Name suggestions under the code field, rebuilt by RenderSearch on each text change.
    /// </summary>
    private readonly StackPanel _search = new();
    private readonly TextBox _query;
    private readonly StackPanel _queryPanel;
    /// <summary>
    /// Check boxes for the chosen scope kind; RenderScopeOptions refills it.
    /// </summary>
    private readonly StackPanel _options = new();

    // Выбор сужения на старте и отметки вкладки расхождений переживают перерисовку.
    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);
    private readonly HashSet<string> _diffPicked = new(StringComparer.Ordinal);
    /// <summary>
    /// Scanner claim taken on Loaded and disposed on Unloaded. It stays null while the screen is
    /// detached, so no scans arrive then.
    /// </summary>
    private IDisposable? _claim;
    private Tab _tab = Tab.Count;

    /// <summary>
    /// Scope kind picked on the start page: one of the ids yielded by ScopeTypes, "full" by
    /// default.
    /// </summary>
    private string _scopeType = "full";
    /// <summary>
    /// Counting rule sent to CreateAsync, initialised from the stocktake.countRule setting with
    /// "sum-zones" as fallback.
    /// </summary>
    private string _rule;
    /// <summary>
    /// True while CreateAsync runs. It blocks a second StartAsync and shows the Start button as
    /// loading.
    /// </summary>
    private bool _busy;
    private string? _startError;
    /// <summary>
    /// Message under the tabs. Err selects the danger colour. It stays until replaced or set to
    /// null by a later action.
    /// </summary>
    private (string Text, bool Err)? _msg;
    /// <summary>
    /// Product of the last successful count. It is passed to the scan classifier as context for the
    /// next scan.
    /// </summary>
    private StProduct? _current;
    /// <summary>
    /// Cell set by the last scanned cell label. It is attached to every later count, recount and
    /// multiscan entry until another label replaces it.
    /// </summary>
    private string? _cell;
    /// <summary>
    /// Set while the multiscan dialog is open, so hardware scans are rejected with Blocked instead
    /// of being counted twice.
    /// </summary>
    private bool _multi;
    /// <summary>
    /// True while PostAsync runs. It disables and animates the Post button so a second tap cannot
    /// post again.
    /// </summary>
    private bool _posting;
    // Перерисовка коалесцируется: события изменения приходят пачкой, и каждое
    // запускало бы полный Render.
    private bool _renderQueued;
    /// <summary>
    /// Fingerprint of the last rendered frame, compared in QueueRender.
    /// </summary>
    private string? _shown;
    /// <summary>
    /// Tick counter used for the one-in-eight server refresh. Because it starts at zero, the first
    /// tick already refreshes.
    /// </summary>
    private int _tick;
    // Кнопка отправки пересчёта; PickDiff обновляет её текст и доступность на месте.
    private Button? _recountSend;

    public StocktakeScreen(TsdOperationContext ctx)
    {
        _ctx = ctx;
        // The controller gets the cell list as a delegate, so it reads the current metadata
        // instead of a value fixed at construction.
        _c = new StocktakeController(
            ctx.Who, ctx.Client, ctx.Snapshot, ctx.Scope,
            new StocktakeApiBackend(ctx.Api),
            () => ctx.Meta()?.CellsJson);
        _scan = new StocktakeScan(ctx.Snapshot, ctx.Scope, () => _c.Catalog);
        _rule = ctx.Settings.String("stocktake.countRule", "sum-zones");

        IsTabStop = false;
        _qty = new TextBox { Text = "1", Width = 120, MinHeight = 48, MaxLength = 9,
            VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // The automation ids set here and below are the stable handles for UI tests. Renaming one
        // breaks those tests, not the app.
        AutomationProperties.SetAutomationId(_qty, "tsd-qty-stepper");
        AutomationProperties.SetName(_qty, TsdShellStrings.Quantity);
        DecimalOnly(_qty);
        InputFocus(_qty);
        _qtyPanel = TsdUx.Column(0, TsdUx.Caption(TsdShellStrings.Quantity), _qty);

        _code = new TextBox { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = TsdShellStrings.ScanHint };
        AutomationProperties.SetAutomationId(_code, "tsd-scan-input");
        AutomationProperties.SetName(_code, TsdShellStrings.CodeField);
        InputFocus(_code);
        // Enter submits the code and is marked handled, so it does not reach other handlers.
        _code.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            SubmitCode();
        };
        // Name suggestions follow every keystroke in the code field.
        _code.TextChanged += (_, _) => RenderSearch();
        var scan = TsdUx.Button(TsdShellStrings.Add, "tsd-scan-submit",
            () => SubmitCode(), ButtonKind.Normal, enabled: true);
        scan.Margin = new Thickness(8, 0, 0, 0);
        var codePane = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        codePane.Children.Add(TsdUx.Caption(TsdShellStrings.CodeField));
        codePane.Children.Add(TsdUx.Split(_code, scan));
        var count = TsdUx.Split(codePane, _qtyPanel);
        _inputs.Children.Add(count);
        AutomationProperties.SetAutomationId(_search, "tsd-stocktake-search");
        _inputs.Children.Add(_search);

        // Поиск товаров для сужения по товарам. Фильтрует только показ;
        // отмеченные остаются в выборе.
        _query = new TextBox { MinHeight = 40,
            VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_query, TsdShellStrings.CodeField);
        InputFocus(_query);
        // Each keystroke in the product query rebuilds only the scope check boxes, not the whole
        // screen.
        _query.TextChanged += (_, _) => RenderScopeOptions();
        _queryPanel = TsdUx.Column(0, TsdUx.Caption(TsdShellStrings.CodeField), _query);
        _queryPanel.Margin = new Thickness(0, 4, 0, 4);
        // Hidden by default; RenderStart shows it only for the "products" scope.
        _queryPanel.Visibility = Visibility.Collapsed;

        var main = new StackPanel();
        main.Children.Add(_header);
        _header.Children.Add(_status);
        _header.Children.Add(_zoneRow);
        _header.Children.Add(_camera);
        _header.Children.Add(_tabs);
        _header.Children.Add(_msgHost);
        _header.Children.Add(_inputs);
        var outer = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(main, Dock.Top);
        DockPanel.SetDock(_bottom, Dock.Bottom);
        outer.Children.Add(main);
        outer.Children.Add(_bottom);
        outer.Children.Add(LookupUi.Scroll(_body));

        Content = LookupUi.Scaffold(LookupUi.OpTitle(ctx.Kind), ctx.Close, outer, _actions);

        // Controller changes can arrive in bursts and from other threads. QueueRender moves them
        // to the dispatcher and collapses them into at most one pending render.
        _c.Changed += _ => QueueRender();
        _timer.Tick += async (_, _) => await TickAsync();
        // Loaded can fire again after Unloaded, for example when the screen is re-parented, so
        // each subscription here is written to be repeatable.
        Loaded += async (_, _) =>
        {
            // ??= keeps an existing claim. Scan events are marshalled to the UI through
            // LookupUi.Ui before OnScanAsync runs.
            _claim ??= ctx.Hub.Claim(e => LookupUi.Ui(this, () => OnScanAsync(e)));
            // Remove before add, so a repeated Loaded leaves exactly one OnClientChanged
            // subscription.
            ctx.Client.Changed -= OnClientChanged;
            ctx.Client.Changed += OnClientChanged;
            _timer.Start();
            _c.LoadCatalog();
            // First render before any await, so the screen appears at once with the catalog state
            // already at hand.
            Render();
            var sid = ctx.SessionId;
            if (sid is not null)
                await Safe(() => _c.AttachAsync(sid));
            // Поставщики и задания подтягиваются сразу, не дожидаясь первого тика.
            if (ctx.Online())
            {
                await Safe(() => _c.LoadSuppliersAsync());
            }
            // Checked after AttachAsync, because attaching may set St.SessionId.
            if (St.SessionId is not null && ctx.Online())
                await Safe(() => _c.RefreshTasksAsync());
            // A second render picks up what attaching and loading brought, even if no Changed
            // event fired.
            Render();
        };
        // Stops the timer, drops the client subscription and releases the scanner claim, so a
        // detached screen neither polls nor takes scans.
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            ctx.Client.Changed -= OnClientChanged;
            _claim?.Dispose();
            _claim = null;
        };
    }

    /// <summary>
    /// Read fresh on each access; methods that render keep a local copy so one frame sees one state
    /// object.
    /// </summary>
    private StState St => _c.State;
    private void OnClientChanged(string sessionId) => QueueRender();
    /// <summary>
    /// True for a session the controller reports as closed. It disables inputs, hides the camera
    /// and stops count actions.
    /// </summary>
    private bool Closed => St.Closed;

    /// <summary>
    /// Runs every two seconds. With a session it rereads pending journal operations on each tick,
    /// and when online on every eighth tick it also refreshes the session and recount tasks. It
    /// then queues a render, which Fingerprint suppresses when nothing changed.
    /// </summary>
    private async Task TickAsync()
    {
        var online = _ctx.Online();
        // Локальный журнал перечитывается на каждом тике при любом состоянии сети.
        if (St.SessionId is not null)
        {
            // Runs offline too, so the pending-operations chip keeps counting down as the sync
            // layer sends events.
            await Safe(() => _c.ReloadPendingAsync());
            if (online && _tick % 8 == 0)
            {
                await Safe(() => _c.RefreshAsync());
                await Safe(() => _c.RefreshTasksAsync());
            }
        }
        // Поставщики могли не загрузиться при старте без связи: тик догружает их.
        if (online && _tick % 8 == 0 && St.Suppliers.Count == 0)
        {
            await Safe(() => _c.LoadSuppliersAsync());
        }
        // Incremented after the checks: ticks 0, 8, 16 and so on do the server work.
        _tick++;
        QueueRender();
    }

    // Сбой записи журнала не роняет экран: оператор видит сообщение об ошибке.
    private async Task Guarded(Func<Task> run)
    {
        try { await run(); }
        catch (JournalWriteException ex)
        {
            _ctx.Feedback(TsdScanEventClass.Blocked);
            _msg = (ex.Message, true);
        }
        Render();
    }

    // Сетевые и журнальные сбои фоновых обновлений гасятся: следующий тик повторит.
    private static async Task Safe(Func<Task> run)
    {
        try { await run(); }
        catch (Exception ex) when (ex is JournalWriteException
            or InvalidOperationException or HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>
    /// Coalesces render requests. A call from another thread is re-posted to the dispatcher first.
    /// While one render is queued, further calls return at once, so ten Changed events in a burst
    /// produce one Background-priority callback. That callback renders only if Fingerprint differs
    /// from _shown.
    /// </summary>
    private void QueueRender()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(QueueRender));
            return;
        }
        if (_renderQueued)
            return;
        _renderQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Cleared before Render, so a change raised during the render queues a new pass
            // instead of being lost.
            _renderQueued = false;
            if (Fingerprint() != _shown)
                Render();
        }));
    }

    // ---- Рендер ----

    // Отпечаток полного состояния. Ключ сравнивается с последним нарисованным
    // кадром и блокирует пересборку, когда изменение ничего не поменяло.
    private string Fingerprint()
    {
        var st = St;
        var sb = new System.Text.StringBuilder();
        sb.Append(_ctx.Online()).Append('|').Append(st.SessionId).Append('|')
          .Append(st.Status).Append('|').Append(st.Rev).Append('|')
          .Append(st.PendingOps).Append('|').Append(st.Events.Count).Append('|')
          .Append(st.Counted.Count).Append('|')
          .Append(st.Counted.Values.Sum().ToString("R", CultureInfo.InvariantCulture)).Append('|')
          .Append(st.Mine.Values.Sum().ToString("R", CultureInfo.InvariantCulture)).Append('|')
          .Append(st.Remaining.Count).Append('|').Append(st.Discrepancies.Count).Append('|')
          .Append(st.Unknown.Count).Append('|').Append(st.CanPost).Append(st.CanReopen)
          .Append(st.CanCancel).Append(st.CanAssign).Append(st.Blind).Append('|')
          .Append(st.LateAfterSubmit).Append('|').Append(st.ServerError).Append('|')
          .Append(st.Zone).Append('|').Append(st.Rule)
          .Append('|').Append(st.Suppliers.Count).Append('|')
          .Append(st.CatalogLoaded).Append('|').Append(st.Products.Count)
          .Append('|').Append(st.CreatedBySub);
        foreach (var t in st.RecountTasks)
            sb.Append('|').Append(t.Id).Append(t.Status)
              .Append(t.TakenBySub).Append(t.ProductIds.Count);
        // In a session the local session's error is part of the key; on the start page the
        // open-session list is, so new or closed sessions elsewhere redraw it.
        if (st.SessionId is not null)
            sb.Append('|').Append(_ctx.Client.Session(_ctx.Who, st.SessionId)?.Error);
        else
            foreach (var s in OpenSessions())
                sb.Append('|').Append(s.Id).Append(s.Status).Append(s.LinesCount);
        return sb.ToString();
    }

    /// <summary>
    /// Local sessions of this user of kind Stocktake that are Open or Submitted. Posted and
    /// cancelled ones are not offered for joining.
    /// </summary>
    private IReadOnlyList<TsdLocalSession> OpenSessions() =>
        _ctx.Client.Sessions(_ctx.Who).Where(s =>
            s.KindValue == TsdOperationKind.Stocktake &&
            s.StatusValue is TsdSessionStatus.Open or TsdSessionStatus.Submitted).ToList();

    /// <summary>
    /// Full rebuild. It records the fingerprint first, clears every host panel, then draws either
    /// the start page or the session. _inputs, _camera and the scope query and options are reused,
    /// not recreated.
    /// </summary>
    private void Render()
    {
        _shown = Fingerprint();
        _status.Children.Clear();
        _zoneRow.Children.Clear();
        _tabs.Children.Clear();
        _msgHost.Children.Clear();
        _body.Children.Clear();
        _bottom.Children.Clear();
        _actions.Children.Clear();
        // The recount button exists only when the diff tab is drawn with assignment rights.
        // Resetting it keeps PickDiff from touching a button that is no longer shown.
        _recountSend = null;

        if (St.SessionId is null)
        {
            RenderStart();
            return;
        }
        RenderSession();
    }

    // ---- Начало ----

    private void RenderStart()
    {
        // The start page has no scanning, so the inputs are hidden and any inline camera is
        // dropped.
        _inputs.Visibility = Visibility.Collapsed;
        _camera.Child = null;
        if (!_ctx.Online())
            _status.Children.Add(LookupUi.OfflineChip(TsdShellStrings.Offline));

        // Незаконченные инвентаризации первыми: к ним можно присоединиться
        // вместо создания новой.
        _body.Children.Add(TsdUx.Section(StocktakeStrings.OpenStocktakes));
        var opened = OpenSessions();
        if (opened.Count == 0)
            _body.Children.Add(Padded(TsdUx.Muted(StocktakeStrings.NoOpen)));
        // Joining opens the chosen session through the shell instead of attaching in place.
        foreach (var row in opened)
        {
            var line = TsdUx.Column(2,
                TsdUx.Text(LookupUi.DateTimeShort(row.CreatedAtMs), "Garvora.Text.Body"),
                TsdUx.Caption(TsdShellStrings.LinesCount(row.LinesCount.GetValueOrDefault())
                    + " · " + StatusText(row.StatusValue)));
            var join = TsdUx.Button(StocktakeStrings.Join, null,
                () => _ctx.OpenSession(TsdOperationKind.Stocktake, row.Id),
                ButtonKind.Normal, enabled: true);
            join.Margin = new Thickness(8, 0, 0, 0);
            var rowPanel = TsdUx.Split(line, join);
            rowPanel.Margin = new Thickness(0, 6, 0, 6);
            _body.Children.Add(TsdUx.Group("tsd-stocktake-open-" + row.Id, rowPanel,
                LookupUi.DateTimeShort(row.CreatedAtMs)));
        }
        _body.Children.Add(TsdUx.Caption(StocktakeStrings.JoinHint));
        _body.Children.Add(TsdUx.Divider());

        // Extension slot: each registered factory may add its own element to the start page;
        // results that are not UIElements are ignored.
        foreach (var kv in _ctx.Registry.Slot("stocktake.start"))
            if (kv.Create(_ctx, default) is UIElement ext)
                _body.Children.Add(ext);
        _body.Children.Add(TsdUx.Section(StocktakeStrings.NewStocktake));

        // Сужение: вид выбирается чипом, значения внутри него — отметками.
        _body.Children.Add(TsdUx.Caption(StocktakeStrings.ScopeTitle));
        var scopes = new WrapPanel();
        foreach (var (id, label) in ScopeTypes())
            scopes.Children.Add(TsdUx.Chip(label, _scopeType == id,
                "tsd-stocktake-scope-" + id, () => SetScope(id)));
        _body.Children.Add(scopes);

        // The query panel and options panel are reused across renders. Detach removes each from
        // any panel that still holds it, since a WPF element can have only one parent.
        Detach(_queryPanel);
        _queryPanel.Visibility = _scopeType == "products"
            ? Visibility.Visible : Visibility.Collapsed;
        _body.Children.Add(_queryPanel);
        Detach(_options);
        _body.Children.Add(_options);
        // Fills _options for the current scope kind and the current query.
        RenderScopeOptions();

        // Правило подсчёта выбирается до старта.
        var ruleCap = TsdUx.Caption(StocktakeStrings.RuleTitle);
        ruleCap.Margin = new Thickness(0, 12, 0, 0);
        _body.Children.Add(ruleCap);

        var rules = new StackPanel();
        foreach (var (id, label) in new[] {
                     ("sum-zones", StocktakeStrings.RuleSumZones),
                     ("last-recount", StocktakeStrings.RuleLastRecount)})
            rules.Children.Add(TsdUx.Chip(label, _rule == id,
                "tsd-stocktake-rule-" + id, () => SetRule(id)));
        _body.Children.Add(rules);

        // Blind mode is read from settings, true by default. It is shown here and passed to
        // CreateAsync unchanged.
        var blind = _ctx.Settings.Bool("stocktake.blind", true);
        _body.Children.Add(Padded(TsdUx.Caption(
            blind ? StocktakeStrings.BlindOn : StocktakeStrings.BlindOff)));
        if (_startError is not null)
            _body.Children.Add(LookupUi.Colored(_startError, Danger, null, false));
        var start = new Garvora.UI.Controls.LoadingButton
        {
            Label = StocktakeStrings.Start, IsLoading = _busy,
            MinHeight = 48, Margin = new Thickness(0, 8, 0, 4),
            IsEnabled = !_busy && (_scopeType == "full" || _picked.Count > 0)
        };
        start.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        AutomationProperties.SetAutomationId(start, "tsd-stocktake-start");
        // The blind value captured in this render is what StartAsync sends.
        start.Click += async (_, _) => await StartAsync(blind);
        _body.Children.Add(start);
        if (_scopeType != "full" && _picked.Count == 0)
            _body.Children.Add(TsdUx.Caption(StocktakeStrings.PickAtLeastOne));
    }

    /// <summary>
    /// Scope kinds in display order. "cells" is offered only when cells are enabled in settings.
    /// </summary>
    private IEnumerable<(string Id, string Label)> ScopeTypes()
    {
        yield return ("full", StocktakeStrings.ScopeFull);
        yield return ("categories", StocktakeStrings.ScopeCategories);
        yield return ("suppliers", StocktakeStrings.ScopeSuppliers);
        if (_ctx.Settings.CellsEnabled)
            yield return ("cells", StocktakeStrings.ScopeCells);
        yield return ("products", StocktakeStrings.ScopeProducts);
    }

    // Порядок категорий в списке сужения; неизвестные идут в конец.
    private static readonly string[] Categories =
    [
        "meat", "fish", "dairy",
        "vegetables", "grocery", "frozen",
        "bakery", "beverage", "alcohol",
        "spice", "nonfood", "other"
    ];

    /// <summary>
    /// Rebuilds the check boxes for _scopeType. Each IsChecked comes from _picked, so checked
    /// values survive a rebuild.
    /// </summary>
    private void RenderScopeOptions()
    {
        _options.Children.Clear();
        var st = St;
        // Все наборы строятся по загруженному каталогу, без отдельной выборки.
        IEnumerable<(string Id, string Label)> options = _scopeType switch
        {
            "categories" => st.Products.Values.Select(p => p.Category)
                .Where(c => c is not null).Select(c => c!).Distinct()
                .OrderBy(c => { var i = Array.IndexOf(Categories, c); return i < 0 ? 99 : i; })
                .Select(c => (c, CategoryLabel(c))),
            "suppliers" => st.Products.Values.Select(p => p.SupplierId)
                .Where(s => s is not null).Select(s => s!).Distinct()
                .Select(s => (s, st.Suppliers.GetValueOrDefault(s) ?? s))
                .OrderBy(x => x.Item2, StringComparer.CurrentCulture),
            "cells" => StocktakeController.ParseCells(
                    _ctx.Meta()?.CellsJson).Select(c => (c, c)),
            "products" => ProductOptions(st),
            _ => Array.Empty<(string, string)>()
        };
        foreach (var (id, label) in options)
        {
            // IsChecked is set before the handlers are attached, so building the list does not
            // fire TogglePick.
            var box = new CheckBox { Content = label, IsChecked = _picked.Contains(id),
                MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(box, label);
            box.Checked += (_, _) => TogglePick(id, true);
            box.Unchecked += (_, _) => TogglePick(id, false);
            _options.Children.Add(box);
        }
    }

    /// <summary>
    /// Checked products come first and always stay listed, whatever the query. Below them come up
    /// to 30 unchecked products whose names contain the query, and only once the trimmed query has
    /// two or more characters. For example, with "m" only the checked ones show. A checked id
    /// missing from the catalog is not listed but stays in _picked.
    /// </summary>
    private IEnumerable<(string Id, string Label)> ProductOptions(StState st)
    {
        var q = _query.Text.Trim().ToLowerInvariant();
        // Отмеченные показываются всегда, даже вне поиска: иначе выбор молча
        // теряется при первом же вводе в группе.
        var picked = _picked.Select(id => st.Products.GetValueOrDefault(id))
            .Where(p => p is not null).Select(p => p!).ToList();
        var rest = q.Length < 2 ? new List<StProduct>()
            : st.Products.Values.Where(p =>
                p.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) &&
                !_picked.Contains(p.Id)).Take(30).ToList();
        // The list is materialised, so later changes to _picked do not alter the sequence being
        // enumerated.
        return picked.Concat(rest).Select(p => (p.Id, p.Name)).ToList();
    }

    /// <summary>
    /// Only the switch between none and some re-renders. A full render would rebuild these check
    /// boxes, so the first check renders, while the second and later only update the set.
    /// </summary>
    private void TogglePick(string id, bool on)
    {
        var wasEmpty = _picked.Count == 0;
        if (on) _picked.Add(id); else _picked.Remove(id);
        // Переход между «ничего не отмечено» и «есть отметки» меняет доступность «Начать».
        if (wasEmpty != (_picked.Count == 0)) Render();
    }

    /// <summary>
    /// Ids differ between scope kinds, so the old picks are cleared along with the kind.
    /// </summary>
    private void SetScope(string id)
    {
        _scopeType = id;
        _picked.Clear();
        Render();
    }

    private void SetRule(string rule)
    {
        _rule = rule;
        Render();
    }

    /// <summary>
    /// _busy guards double taps and makes the button show as loading. Only a journal write failure
    /// is caught; its message shows under the form. On success the controller's session state
    /// switches the next Render to the session view.
    /// </summary>
    private async Task StartAsync(bool blind)
    {
        if (_busy)
            return;
        _busy = true;
        _startError = null;
        Render();
        try
        {
            await _c.CreateAsync(
                new StScope(_scopeType, _picked.ToList()),
                blind, _rule);
        }
        catch (JournalWriteException ex) { _startError = ex.Message; }
        _busy = false;
        Render();
    }

    /// <summary>
    /// Known category ids map to localised names; any other id is shown as it is.
    /// </summary>
    private static string CategoryLabel(string id) => id switch
    {
        "meat" => StocktakeStrings.CatMeat,
        "fish" => StocktakeStrings.CatFish,
        "dairy" => StocktakeStrings.CatDairy,
        "vegetables" => StocktakeStrings.CatVegetables,
        "grocery" => StocktakeStrings.CatGrocery,
        "frozen" => StocktakeStrings.CatFrozen,
        "bakery" => StocktakeStrings.CatBakery,
        "beverage" => StocktakeStrings.CatBeverage,
        "alcohol" => StocktakeStrings.CatAlcohol,
        "spice" => StocktakeStrings.CatSpice,
        "nonfood" => StocktakeStrings.CatNonfood,
        "other" => StocktakeStrings.CatOther,
        _ => id
    };

    /// <summary>
    /// Draft and any status not listed here show as open.
    /// </summary>
    private static string StatusText(TsdSessionStatus s) => s switch
    {
        TsdSessionStatus.Submitted => TsdShellStrings.StatusSubmitted,
        TsdSessionStatus.Posted => TsdShellStrings.StatusPosted,
        TsdSessionStatus.Cancelled => TsdShellStrings.StatusCancelled,
        _ => TsdShellStrings.StatusOpen
    };

    // ---- Сессия ----

    private void RenderSession()
    {
        var st = St;
        var closed = Closed;
        var online = _ctx.Online();

        var multi = TsdUx.IconButton("\uECA5", StocktakeStrings.Multiscan,
            "tsd-stocktake-multiscan", () => _ = MultiscanAsync());
        // Multiscan stays visible on a closed session but is disabled; MultiscanAsync also checks
        // Closed.
        multi.IsEnabled = !closed;
        _actions.Children.Add(multi);
        _actions.Children.Add(TsdUx.IconButton("\uE722", TsdShellStrings.Camera,
            "tsd-camera-toggle", () =>
        {
            // Toggles the inline camera. Opening is refused on a closed session, and the check
            // reads Closed at tap time, not at render time.
            _camera.Child = _camera.Child is null && !Closed
                ? LookupUi.InlineCamera(_ctx) : null;
        }));
        if (closed)
            _camera.Child = null;

        if (!online)
            _status.Children.Add(LookupUi.OfflineChip(TsdShellStrings.Offline));

        // Сколько событий локального журнала ждут отправки; видно и без сети.
        if (st.PendingOps > 0)
            _status.Children.Add(Chip(StocktakeStrings.Pending(st.PendingOps),
                StatusTone.Warning, "tsd-stocktake-pending"));
        if (st.Status == TsdSessionStatus.Submitted)
            _status.Children.Add(Chip(TsdShellStrings.SubmittedNote,
                StatusTone.Info));
        if (st.Status == TsdSessionStatus.Posted)
            _status.Children.Add(Chip(StocktakeStrings.Posted, StatusTone.Success));
        // A positive LateAfterSubmit gets a warning chip with that count.
        if (st.LateAfterSubmit > 0)
            _status.Children.Add(Chip(
                StocktakeStrings.LateLines(st.LateAfterSubmit), StatusTone.Warning));

        // Неопознанные коды: тап по плашке открывает их привязку к товару.
        if (st.Unknown.Count > 0)
        {
            var unknown = Chip(StocktakeStrings.UnknownCodes(st.Unknown.Count),
                StatusTone.Warning);
            // The chip becomes a card button that starts BindPickAsync; it is disabled on closed
            // sessions.
            var b = TsdUx.CardButton(unknown, "tsd-stocktake-unknown",
                StocktakeStrings.BindCode, () => _ = BindPickAsync(), null, null, 0);
            b.IsEnabled = !closed;
            b.HorizontalAlignment = HorizontalAlignment.Left;
            _status.Children.Add(b);
        }
        // The local session's error takes precedence; the controller's ServerError is shown only
        // when the local one is null.
        var sErr = _ctx.Client.Session(_ctx.Who, st.SessionId!)?.Error ?? st.ServerError;
        if (sErr is not null)
            _status.Children.Add(Chip(TsdShellStrings.SessionErrorText(sErr),
                StatusTone.Danger));

        // Зона и ячейка; при правиле «последний пересчёт» зона не показывается.
        var ruleOver = st.Rule == "last-recount";
        // Example: without a zone and with _cell "A-01" the line is the own-zone text, a dot, then
        // "A-01". Under "last-recount" with no cell the line is empty and the label falls back to
        // the rule name.
        var zoneText = ruleOver ? null
            : StocktakeStrings.Zone(st.Zone ?? StocktakeStrings.ZoneMine);
        var scanLine = string.Join(" · ", new[] { zoneText, _cell }
            .Where(x => x is not null));
        var zoneActions = new StackPanel { Orientation = Orientation.Horizontal };
        if (!ruleOver)
            zoneActions.Children.Add(LookupUi.TextButton(StocktakeStrings.ZoneChange,
                "tsd-stocktake-zone", () => _ = EditZoneAsync(), !closed));
        zoneActions.Children.Add(TsdUx.IconButton("\uED14", StocktakeStrings.ShowCode, "tsd-stocktake-code",
            () => _ = ShowCodeAsync()));
        // Manual refresh of session and tasks. Errors are swallowed by Safe; the resulting Changed
        // events redraw the screen.
        var refresh = TsdUx.IconButton("\uE72C", TsdShellStrings.Retry, null,
            async () =>
            {
                await Safe(() => _c.RefreshAsync());
                await Safe(() => _c.RefreshTasksAsync());
            });
        refresh.IsEnabled = online;
        zoneActions.Children.Add(refresh);
        DockPanel.SetDock(zoneActions, Dock.Right);
        _zoneRow.Children.Add(zoneActions);
        var zoneLabel = TsdUx.Text(scanLine.Length > 0 ? scanLine
            : StocktakeStrings.RuleLastRecount, "Garvora.Text.Body");
        zoneLabel.VerticalAlignment = VerticalAlignment.Center;
        _zoneRow.Children.Add(zoneLabel);

        // The discrepancy count is shown as 0 while discrepancies are hidden from this user.
        var diffCount = st.DiscrepanciesVisible ? st.Discrepancies.Count : 0;
        _tabs.Children.Add(TsdUx.Chip(StocktakeStrings.TabCount,
            _tab == Tab.Count, "tsd-stocktake-tab-count", () => SetTab(Tab.Count)));
        _tabs.Children.Add(TsdUx.Chip(StocktakeStrings.TabRemaining(st.Remaining.Count),
            _tab == Tab.Remaining, "tsd-stocktake-tab-remaining", () => SetTab(Tab.Remaining)));
        _tabs.Children.Add(TsdUx.Chip(StocktakeStrings.TabDiscrepancies(diffCount),
            _tab == Tab.Diff, "tsd-stocktake-tab-diff", () => SetTab(Tab.Diff)));
        _tabs.Children.Add(TsdUx.Chip(StocktakeStrings.TabRecount(st.RecountTasks.Count),
            _tab == Tab.Recount, "tsd-stocktake-tab-recount",
            () => SetTab(Tab.Recount)));

        if (_msg is { } m)
        {
            var txt = m.Err ? LookupUi.Colored(m.Text, Danger, null, false)
                : TsdUx.Text(m.Text, "Garvora.Text.Body");
            AutomationProperties.SetName(txt, m.Text);
            // The bind button appears next to the message only while the last unknown code is
            // still in the session's unknown list and the session is open.
            var code = _lastUnknown;
            if (code is not null && !closed && st.Unknown.ContainsKey(code))
            {
                txt.VerticalAlignment = VerticalAlignment.Center;
                _msgHost.Children.Add(TsdUx.Split(txt,
                    LookupUi.TextButton(StocktakeStrings.BindCode, "tsd-stocktake-bind",
                        () => _ = BindAsync(code), true)));
            }
            else
                _msgHost.Children.Add(txt);
        }

        // Only the Count tab takes scans and typed codes.
        _inputs.Visibility = _tab == Tab.Count ? Visibility.Visible : Visibility.Collapsed;
        _inputs.IsEnabled = !closed;
        // Without manual quantity each scan counts as one, so the quantity field is hidden.
        _qtyPanel.Visibility = _ctx.Settings.AllowManualQty
            ? Visibility.Visible : Visibility.Collapsed;

        switch (_tab)
        {
            case Tab.Count:
                RenderCountTab(st, closed);
                break;
            case Tab.Remaining:
                RenderRemainingTab(st, closed);
                break;
            case Tab.Diff:
                RenderDiffTab(st, closed, online);
                break;
            default:
                RenderRecountTab(st, closed, online);
                break;
        }

        RenderBottom(st, closed, online);
    }

    /// <summary>
    /// In blind mode book quantities are hidden from users who cannot post, so counters do not see
    /// expected values.
    /// </summary>
    private bool BlindHidden => St.Blind && !St.CanPost;

    // ---- Вкладки ----

    private void RenderCountTab(StState st, bool closed)
    {
        // Progress counts scope products no longer remaining. For example, 120 scope products with
        // 45 remaining shows 75 of 120. Without a product scope it shows how many products have
        // any count.
        var head = TsdUx.Text(st.ScopeProducts.Count > 0
                ? StocktakeStrings.Progress(st.ScopeProducts.Count - st.Remaining.Count,
                    st.ScopeProducts.Count)
                : StocktakeStrings.ProgressNoScope(st.Counted.Count),
            "Garvora.Text.Body", null, bold: true);
        head.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(head, "tsd-stocktake-progress");
        // Undo goes through Guarded, so a journal failure shows as a message.
        var undo = LookupUi.TextButton(TsdShellStrings.UndoLast,
            "tsd-undo-last", () => _ = Guarded(() => _c.UndoLastAsync()), !closed);
        _body.Children.Add(TsdUx.Split(head, undo));
        _body.Children.Add(TsdUx.Divider());

        // Only products this terminal counted, sorted by name. Ids missing from the catalog get a
        // bare product so the row still shows.
        var mine = st.Mine.Keys.Select(id =>
            st.Products.GetValueOrDefault(id) ?? StProduct.Bare(id))
            .OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        if (mine.Count == 0)
            _body.Children.Add(Padded(TsdUx.Muted(TsdShellStrings.EmptyLines)));
        foreach (var p in mine)
        {
            // Each row shows this terminal's count and the session total, and the book quantity
            // unless blind mode hides it.
            var counted = st.Mine.GetValueOrDefault(p.Id);
            var detail = new List<string>
            {
                StocktakeStrings.CountedMine(Fmt(counted)),
                StocktakeStrings.CountedTotal(Fmt(st.Counted.GetValueOrDefault(p.Id)))
            };
            if (!BlindHidden)
                detail.Add(StocktakeStrings.BookQty(Fmt(st.Expected.GetValueOrDefault(p.Id))));
            var pp = p;
            _body.Children.Add(ProductRow(p.Name, string.Join(" · ", detail),
                "tsd-stocktake-row-" + p.Id, closed ? null : () => _ = CountForAsync(pp)));
        }

    }

    /// <summary>
    /// Lists products still without a count. Zeroing them is offered only to users who can post, on
    /// an open session with something remaining.
    /// </summary>
    private void RenderRemainingTab(StState st, bool closed)
    {
        if (st.CanPost && !closed && st.Remaining.Count > 0)
        {
            var zero = TsdUx.Button(StocktakeStrings.ZeroRemaining,
                "tsd-stocktake-zero", () => _ = ZeroAsync(), ButtonKind.Normal, true);
            zero.HorizontalAlignment = HorizontalAlignment.Left;
            zero.Margin = new Thickness(0, 8, 0, 8);
            _body.Children.Add(zero);
        }
        if (st.Remaining.Count == 0)
            _body.Children.Add(Padded(TsdUx.Muted(StocktakeStrings.NothingRemaining)));
        // Показ до 2000 строк; тап по строке открывает ввод количества.
        foreach (var p in st.Remaining.Take(2000))
        {
            var pp = p;
            _body.Children.Add(ProductRow(p.Name,
                BlindHidden ? null : StocktakeStrings.BookQty(Fmt(st.Expected.GetValueOrDefault(p.Id))),
                "tsd-stocktake-remaining-" + p.Id,
                closed ? null : () => _ = CountForAsync(pp)));
        }
    }

    /// <summary>
    /// Lists discrepancies with book, counted and delta values. With assignment rights each row
    /// gets a check box for sending a recount task; on an open session each gets a self-recount
    /// button.
    /// </summary>
    private void RenderDiffTab(StState st, bool closed, bool online)
    {
        if (!st.DiscrepanciesVisible)
        {
            _body.Children.Add(Padded(TsdUx.Muted(StocktakeStrings.DiscrepanciesHidden)));
            return;
        }
        var canRecount = st.CanAssign && !closed;
        // Отметки переживают рендер; снимаются только с расхождений, которых
        // уже нет в снимке.
        _diffPicked.IntersectWith(st.Discrepancies.Select(d => d.Product.Id));
        if (canRecount)
        {
            _recountSend = TsdUx.Button(StocktakeStrings.RecountSend(_diffPicked.Count),
                "tsd-stocktake-recount-send", () => _ = SendRecountAsync(),
                ButtonKind.Primary, online && _diffPicked.Count > 0);
            _recountSend.HorizontalAlignment = HorizontalAlignment.Left;
            _recountSend.Margin = new Thickness(0, 8, 0, 8);
            _body.Children.Add(_recountSend);
        }
        if (st.Discrepancies.Count == 0)
            _body.Children.Add(Padded(TsdUx.Muted(StocktakeStrings.NoDiscrepancies)));
        foreach (var d in st.Discrepancies)
        {
            var id = d.Product.Id;
            // Only positive deltas get a leading plus. The colour is danger for a shortage and
            // warning otherwise, zero included.
            var sign = d.Delta > 0 ? "+" : "";
            var info = TsdUx.Column(2,
                TsdUx.Text(d.Product.Name, "Garvora.Text.Body"),
                TsdUx.Text(StocktakeStrings.BookQty(Fmt(d.Expected)) + " · "
                    + StocktakeStrings.CountedTotal(Fmt(d.Counted)) + " · "
                    + StocktakeStrings.Delta(sign + Fmt(d.Delta)),
                    "Garvora.Text.Caption", TsdUx.Argb(d.Delta < 0 ? Danger : Warning, 1)));
            var row = new DockPanel { LastChildFill = true,
                Margin = new Thickness(0, 4, 0, 4) };
            if (canRecount)
            {
                var box = new CheckBox { IsChecked = _diffPicked.Contains(id),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0) };
                AutomationProperties.SetName(box, d.Product.Name);
                box.Checked += (_, _) => PickDiff(id, true);
                box.Unchecked += (_, _) => PickDiff(id, false);
                DockPanel.SetDock(box, Dock.Left);
                row.Children.Add(box);
            }
            if (!closed)
            {
                var p = d.Product;
                var self = LookupUi.TextButton(StocktakeStrings.RecountSelf, null,
                    () => _ = RecountForAsync(p), _c.MayRecount(id));
                DockPanel.SetDock(self, Dock.Right);
                row.Children.Add(self);
            }
            row.Children.Add(info);
            _body.Children.Add(TsdUx.Group("tsd-stocktake-diff-" + d.Product.Id, row,
                d.Product.Name));
        }
    }

    /// <summary>
    /// Updates the picks and patches the existing send button, so checking a box does not rebuild
    /// the list. If no send button is drawn, only the set changes.
    /// </summary>
    private void PickDiff(string id, bool on)
    {
        if (on) _diffPicked.Add(id); else _diffPicked.Remove(id);
        if (_recountSend is null)
            return;
        // Кнопка живёт между рендерами: подкручиваются текст и доступность.
        _recountSend.Content = StocktakeStrings.RecountSend(_diffPicked.Count);
        AutomationProperties.SetName(_recountSend, StocktakeStrings.RecountSend(_diffPicked.Count));
        _recountSend.IsEnabled = _ctx.Online() && _diffPicked.Count > 0;
    }

    /// <summary>
    /// Sends the picked products as one recount task titled with their count. The picks are cleared
    /// whatever the result, and the message shows success or the failure reason.
    /// </summary>
    private async Task SendRecountAsync()
    {
        var picked = _diffPicked.ToList();
        if (picked.Count == 0)
            return;
        var res = await _c.RequestRecountAsync(picked,
            StocktakeStrings.RecountTitle(picked.Count));
        _diffPicked.Clear();
        _msg = res is TsdApiResult<System.Text.Json.Nodes.JsonObject>.Ok
            ? (StocktakeStrings.RecountSent, false)
            : (StocktakeStrings.RecountFailed(ReasonOf(res)), true);
        Render();
    }

    /// <summary>
    /// One group per recount task: the title with an action, then its products. A "new" task offers
    /// Take (online, open session). A task taken by this user offers Done (online). A task taken by
    /// someone else shows a caption.
    /// </summary>
    private void RenderRecountTab(StState st, bool closed, bool online)
    {
        if (st.RecountTasks.Count == 0)
        {
            _body.Children.Add(Padded(TsdUx.Muted(online
                ? StocktakeStrings.NoRecount : StocktakeStrings.NeedsNetwork)));
        }
        foreach (var task in st.RecountTasks)
        {
            var t = task;
            var mine = task.TakenBySub == _ctx.Who.Sub;
            UIElement action;
            if (task.Status == "new")
            {
                action = TsdUx.Button(StocktakeStrings.Take, null, async () =>
                {
                    // A failed take shows its reason; a successful one just renders with the
                    // refreshed state.
                    var res = await _c.TakeTaskAsync(t);
                    if (res is not TsdApiResult<System.Text.Json.Nodes.JsonObject>.Ok)
                        _msg = (StocktakeStrings.RecountFailed(ReasonOf(res)), true);
                    Render();
                }, ButtonKind.Normal, online && !closed);
            }
            else if (mine)
            {
                action = TsdUx.Button(StocktakeStrings.RecountDone, null,
                    async () => { await _c.FinishTaskAsync(t); Render(); },
                    ButtonKind.Primary, online);
            }
            else
            {
                action = TsdUx.Caption(StocktakeStrings.Taken);
                ((FrameworkElement)action).VerticalAlignment = VerticalAlignment.Center;
            }
            if (action is FrameworkElement fe)
                fe.Margin = new Thickness(8, 0, 0, 0);
            var title = TsdUx.Text(task.Title, "Garvora.Text.Body", null, bold: true);
            title.VerticalAlignment = VerticalAlignment.Center;
            var row = TsdUx.Split(title, action);
            row.Margin = new Thickness(0, 8, 0, 8);
            _body.Children.Add(TsdUx.Group("tsd-stocktake-task-" + task.Id, row, task.Title));
            foreach (var pid in task.ProductIds)
            {
                var p = st.Products.GetValueOrDefault(pid) ?? StProduct.Bare(pid);
                // Product rows open the recount dialog only for tasks taken by this user on an
                // open session. A product the user may not recount shows that note.
                _body.Children.Add(ProductRow(p.Name,
                    _c.MayRecount(pid) ? null : StocktakeStrings.RecountNotYours,
                    "tsd-stocktake-recount-" + pid,
                    closed || !mine ? null : () => _ = RecountForAsync(p)));
            }
        }
    }

    // ---- Низ ----

    private void RenderBottom(StState st, bool closed, bool online)
    {
        // The session creator may cancel even without the cancel right.
        var mine = st.CreatedBySub == _ctx.Who.Sub;
        // Cancel is hidden for a submitted session this user can post or reopen, which leaves room
        // for those actions.
        if (!(st.Status == TsdSessionStatus.Submitted && (st.CanPost || st.CanReopen)))
        {
            var cancel = TsdUx.Button(TsdShellStrings.CancelSession, "tsd-session-cancel",
                () => _ = CancelAsync(), ButtonKind.Danger, !closed && (st.CanCancel || mine));
            DockPanel.SetDock(cancel, Dock.Left);
            _bottom.Children.Add(cancel);
        }

        var final = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(final, Dock.Right);
        // Three layouts. Submitted with post right gives Post plus an optional Reopen. Submitted
        // with only reopen right gives Reopen as the primary button. Anything else gives Submit,
        // enabled only for an open session with at least one event.
        if (st.Status == TsdSessionStatus.Submitted && st.CanPost)
        {
            if (st.CanReopen)
                final.Children.Add(LookupUi.TextButton(StocktakeStrings.Reopen,
                    "tsd-stocktake-reopen", () => _ = Guarded(() => _c.ReopenAsync()), true));
            var post = new Garvora.UI.Controls.LoadingButton
            {
                Label = TsdShellStrings.Post, IsLoading = _posting,
                IsEnabled = online && !_posting,
                MinHeight = 48, Margin = new Thickness(8, 0, 0, 0)
            };
            post.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
            post.TestId("tsd-session-post");
            post.Click += async (_, _) => await PostAsync();
            final.Children.Add(post);
        }
        else if (st.Status == TsdSessionStatus.Submitted && st.CanReopen)
        {
            final.Children.Add(TsdUx.Button(StocktakeStrings.Reopen, "tsd-stocktake-reopen",
                () => _ = Guarded(() => _c.ReopenAsync()), ButtonKind.Primary, true));
        }
        else
        {
            final.Children.Add(TsdUx.Button(TsdShellStrings.Submit, "tsd-session-submit",
                () => _ = Guarded(() => _c.SubmitAsync()),
                ButtonKind.Primary, st.Status == TsdSessionStatus.Open && st.Events.Count > 0));
        }
        _bottom.Children.Add(final);
    }

    // ---- Ввод ----

    private double TakeQty()
    {
        double qty;
        if (!_ctx.Settings.AllowManualQty)
            qty = 1;
        else
            qty = ParseQty(_qty.Text) is { } v && v > 0 ? v : 1;
        _qty.Text = "1";
        return qty;
    }

    /// <summary>
    /// Handles one hardware or manual scan. It classifies the event, asks StocktakeScan what it
    /// means relative to the last product, records or rejects it, and gives audio or haptic
    /// feedback. It then renders and reloads pending operations so the pending chip updates.
    /// </summary>
    private async Task OnScanAsync(ScanEvent e)
    {
        // Scans are refused with Blocked feedback before a session, on a closed session and while
        // the multiscan dialog owns the camera.
        if (St.SessionId is null || Closed || _multi)
        {
            _ctx.Feedback(TsdScanEventClass.Blocked);
            return;
        }
        var cls = e.Classify(_ctx.ClassifyOptions);
        var r = _scan.Single(cls, _current);
        switch (r)
        {
            case StScan.Item item:
                await Guarded(async () =>
                {
                    // Код маркировки — всегда одна штука; коробка без количества
                    // в упаковке открывает ручной ввод.
                    double qty;
                    // Quantity order: a marking code counts 1; a box with a known pack size counts
                    // its quantity; a box without one opens the count dialog and records nothing;
                    // any other item uses its own quantity or falls back to TakeQty. Only that
                    // last branch consumes the manual quantity field.
                    if (item.MarkingCode is not null)
                        qty = 1;
                    else if (item.Packs is not null && item.Qty is { } pq)
                        qty = pq;
                    else if (item.Packs is not null)
                    {
                        _msg = (StocktakeStrings.BoxesNoPack(1), true);
                        // Fire-and-forget: the dialog opens while this scan handler finishes.
                        _ = CountForAsync(item.Product);
                        return;
                    }
                    else
                        qty = item.Qty ?? TakeQty();

                    // The cell, the marking code, the pack count and the SSCC all travel with the
                    // count.
                    await _c.ScanAsync(item.Product, qty, _cell,
                        item.MarkingCode is null ? null : new[] { item.MarkingCode },
                        item.Packs, item.Sscc);
                    // Set only after the write succeeds; a journal failure leaves the previous
                    // product and the error message.
                    _current = item.Product;
                    _lastUnknown = null;
                    // A product outside a narrowed scope is still recorded, but it gives the
                    // Extra signal instead of Ok.
                    _ctx.Feedback(St.Scope.IsFull || St.ScopeProducts.Any(p => p.Id == item.Product.Id)
                        ? TsdScanEventClass.Ok : TsdScanEventClass.Extra);
                    // An incomplete classification adds a Warning signal after the Ok one,
                    // except for marking codes.
                    if (item.MarkingCode is null && cls.Incomplete == true)
                        _ctx.Feedback(TsdScanEventClass.Warning);
                    // Clears any earlier error, including an unknown-code prompt.
                    _msg = null;
                });
                break;
            case StScan.Unknown u:
                await Guarded(async () =>
                {
                    // Привязанный ранее код засчитывается как товар.
                    var bound = _c.BoundProduct(u.Code);
                    if (bound is not null)
                    {
                        // A bound code counts with the manual quantity like a normal product.
                        await _c.ScanAsync(bound, TakeQty(), _cell);
                        _current = bound;
                        _lastUnknown = null;
                        _ctx.Feedback(TsdScanEventClass.Ok);
                        _msg = null;
                        return;
                    }
                    // Неизвестный код тоже учитывается; рядом с сообщением
                    // появляется кнопка привязки.
                    await _c.ScanUnknownAsync(u.Code, TakeQty());
                    _ctx.Feedback(TsdScanEventClass.NotFound);
                    _msg = (TsdShellStrings.UnknownCode(u.Code), true);
                    // Remembered so the message can offer a bind button for this code.
                    _lastUnknown = u.Code;
                });
                break;
            case StScan.Ambiguous a:
                // Several products match; nothing is recorded and their names are listed.
                _ctx.Feedback(TsdScanEventClass.Blocked);
                _msg = (TsdShellStrings.SeveralProducts(string.Join(", ", a.Names)), true);
                break;
            case StScan.SsccNeedsProduct:
                _ctx.Feedback(TsdScanEventClass.Blocked);
                _msg = (StocktakeStrings.SsccNeedsProduct(1), true);
                break;
            case StScan.Label lab:
                // Этикетка ячейки задаёт ячейку для следующих сканов.
                if (lab.Scan.Kind == ScanKind.Cell)
                {
                    // The cell code is used when the label carries one, else the raw code.
                    _cell = lab.Scan.CellCode ?? lab.Scan.Code;
                    _ctx.Feedback(TsdScanEventClass.Ok);
                }
                else
                {
                    _ctx.Feedback(TsdScanEventClass.Blocked);
                    _msg = (TsdShellStrings.NotProductCode, true);
                }
                break;
            default:
                _ctx.Feedback(TsdScanEventClass.Blocked);
                _msg = (TsdShellStrings.BadScan, true);
                break;
        }
        // Renders directly because _msg and _cell are not in the fingerprint.
        Render();
        await Safe(() => _c.ReloadPendingAsync());
    }

    private void SetTab(Tab t)
    {
        _tab = t;
        Render();
    }

    // ---- Действия со сессией ----

    private async Task CancelAsync()
    {
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(_body, TsdShellStrings.CancelSession,
            TsdShellStrings.CancelConfirm, TsdShellStrings.Yes, null))
            return;
        await Guarded(() => _c.CancelAsync());
        _ctx.Close();
    }

    // Провести: перед проведением состояние обновляется с сервера; кнопка занята
    // на всё время, чтобы повторное нажатие не провело дважды.
    private async Task PostAsync()
    {
        // The session id is captured once, so a session switch during the awaits does not change
        // which session is posted.
        var sid = St.SessionId;
        if (sid is null || _posting)
            return;
        // Сессию могли удалить с другого устройства.
        if (_ctx.Client.Session(_ctx.Who, sid) is null)
            return;
        _posting = true;
        Render();
        // Refreshes first so the post uses the latest local session. It then reads the session
        // again, since the refresh may have replaced it.
        await Safe(() => _c.RefreshAsync());
        Garvora.Sync.AwaitOutcome? outcome = null;
        try
        {
            var fresh = _ctx.Client.Session(_ctx.Who, sid);
            if (fresh is not null)
                outcome = await _ctx.PostAsync(fresh, true);
        }
        catch (Exception ex) when (ex is JournalWriteException or InvalidOperationException)
        {
            // A local journal or state failure is shown like any other failed outcome.
            outcome = new Garvora.Sync.AwaitOutcome.WriteFailed(ex.Message);
        }
        _posting = false;
        _msg = outcome switch
        {
            Garvora.Sync.AwaitOutcome.Applied => (StocktakeStrings.Posted, false),
            Garvora.Sync.AwaitOutcome.Rejected r => (TsdShellStrings.PostFailed(r.Code), true),
            Garvora.Sync.AwaitOutcome.Pending => (TsdShellStrings.PostNeedsNetwork, true),
            _ => (TsdShellStrings.PostFailed(outcome?.ToString() ?? "?"), true)
        };
        // A second refresh picks up the posted status before the final render.
        await Safe(() => _c.RefreshAsync());
        Render();
    }

    private async Task ZeroAsync()
    {
        var st = St;
        // Counts remaining products with a non-zero book quantity; 1e-9 absorbs floating-point
        // noise. For example, 10 remaining with 3 at zero book gives n = 7 in the confirmation
        // text.
        var n = st.Remaining.Count(p => Math.Abs(st.Expected.GetValueOrDefault(p.Id)) > 1e-9);
        if (!await GarvoraDialogs.ShowAsync(_body, new GarvoraDialog
        {
            Title = StocktakeStrings.ZeroRemaining,
            Content = new TextBlock { Text = StocktakeStrings.ZeroRemainingConfirm(n),
                TextWrapping = TextWrapping.Wrap },
            PrimaryText = TsdShellStrings.Yes, SecondaryText = TsdShellStrings.No,
            IsDestructive = true, PrimaryTestId = Id("tsd-stocktake-zero-confirm"),
        }))
            return;
        await Guarded(async () =>
        {
            // The controller returns how many lines it zeroed; that number goes into the message.
            var count = await _c.ZeroRemainingAsync();
            _msg = (StocktakeStrings.ZeroDone(count), false);
        });
    }

    /// <summary>
    /// Opens the quantity dialog prefilled with this terminal's current count for the product, then
    /// passes the entered value to SetCountAsync with the current cell. Cancel or a value of zero
    /// or less records nothing.
    /// </summary>
    private async Task CountForAsync(StProduct p)
    {
        var qty = await QtyDialogAsync(StocktakeStrings.EnterCount, p.Name,
            StocktakeStrings.SetCountHint, St.Mine.TryGetValue(p.Id, out var cur) ? cur : null,
            enabled: true);
        if (qty is not { } v)
            return;
        await Guarded(async () =>
        {
            await _c.SetCountAsync(p.Id, v, _cell);
            _current = p;
            _ctx.Feedback(TsdScanEventClass.Ok);
        });
    }

    /// <summary>
    /// Recount dialog for one product. When the controller denies the recount, the dialog opens
    /// disabled with an explanation, so the user can only close it. The controller's boolean result
    /// picks the saved or not-yours message.
    /// </summary>
    private async Task RecountForAsync(StProduct p)
    {
        var ok = _c.MayRecount(p.Id);
        var qty = await QtyDialogAsync(StocktakeStrings.RecountEnter, p.Name,
            ok ? null : StocktakeStrings.RecountNotYours, null, ok);
        if (qty is not { } v)
            return;
        await Guarded(async () =>
        {
            if (await _c.RecountAsync(p.Id, v, _cell))
            {
                _msg = (StocktakeStrings.RecountSaved, false);
                _ctx.Feedback(TsdScanEventClass.Ok);
            }
            else
            {
                _msg = (StocktakeStrings.RecountNotYours, true);
                _ctx.Feedback(TsdScanEventClass.Blocked);
            }
        });
    }

    // Ручной ввод кода. Текст, похожий на название, сначала ищется по имени:
    // одно совпадение открывает ввод количества, несколько — оставляют подсказки.
    private void SubmitCode()
    {
        var code = _code.Text.Trim();
        var hits = StocktakeSearch.LooksLikeName(code)
            ? _c.SearchByName(code, 2) : Array.Empty<StProduct>();
        if (hits.Count > 1)
            return;
        _code.Text = "";
        if (hits.Count == 1)
        {
            _ = CountForAsync(hits[0]);
            return;
        }
        if (code.Length > 0)
            _ctx.Hub.SubmitManual(code);
    }

    // Подсказки поиска по названию под полем кода.
    private void RenderSearch()
    {
        _search.Children.Clear();
        var query = _code.Text;
        if (Closed || !StocktakeSearch.LooksLikeName(query))
            return;
        foreach (var p in _c.SearchByName(query, 8))
        {
            var pp = p;
            // Book quantity is left out while blind mode hides it.
            var detail = BlindHidden ? null
                : StocktakeStrings.BookQty(Fmt(St.Expected.GetValueOrDefault(p.Id)));
            _search.Children.Add(ProductRow(p.Name, detail, "tsd-stocktake-search-" + p.Id, () =>
            {
                _code.Text = "";
                _ = CountForAsync(pp);
            }));
        }
    }

    /// <summary>
    /// Code from the last unknown scan, used by the bind button beside the message. Successful
    /// scans and binds clear it.
    /// </summary>
    private string? _lastUnknown;

    // Выбор неопознанного кода из списка, затем его привязка к товару.
    private async Task BindPickAsync()
    {
        if (Closed || St.Unknown.Count == 0)
            return;
        string? picked = null;
        var list = new StackPanel { MinWidth = 300 };
        // Ссылка вперёд: строка списка закрывает диалог.
        GarvoraDialog? pick = null;
        foreach (var (code, qty) in St.Unknown.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var c = code;
            list.Children.Add(ProductRow(code,
                StocktakeStrings.CountedTotal(Fmt(qty)),
                "tsd-stocktake-unknown-" + code,
                () => { picked = c; pick?.RequestClose(true); }));
        }
        pick = new GarvoraDialog
        {
            Title = StocktakeStrings.BindCode,
            Content = LookupUi.Scroll(list),
            ShowSecondary = false,
            PrimaryText = TsdShellStrings.Back
        };
        await GarvoraDialogs.ShowAsync(_body, pick);
        if (picked is not null)
            await BindAsync(picked);
    }

    /// <summary>
    /// Search dialog for the product to bind a code to. Results are rebuilt on each keystroke, up
    /// to 30. The no-results hint shows only from two characters on. A picked product binds the
    /// code in the session, and the message comes from BindMessageAsync.
    /// </summary>
    private async Task BindAsync(string code)
    {
        var picked = (StProduct?)null;
        var query = new TextBox { MinHeight = 40,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 8), ToolTip = LookupStrings.SearchHint };
        AutomationProperties.SetAutomationId(query, "tsd-stocktake-bind-search");
        AutomationProperties.SetName(query, LookupStrings.SearchProduct);
        InputFocus(query);
        var results = new StackPanel();
        // Ссылка вперёд: строка результата закрывает диалог.
        GarvoraDialog? dialog = null;
        query.TextChanged += (_, _) =>
        {
            results.Children.Clear();
            var hits = _c.SearchByName(query.Text, 30);
            if (query.Text.Trim().Length >= 2 && hits.Count == 0)
                results.Children.Add(Padded(TsdUx.Muted(LookupStrings.NoResults)));
            foreach (var p in hits)
            {
                var pp = p;
                results.Children.Add(ProductRow(p.Name, null,
                    "tsd-stocktake-bind-item-" + p.Id,
                    () => { picked = pp; dialog?.RequestClose(true); }));
            }
        };
        var body = new StackPanel { MinWidth = 320 };
        body.Children.Add(TsdUx.Caption(LookupStrings.SearchProduct));
        body.Children.Add(query);
        body.Children.Add(LookupUi.Scroll(results));
        dialog = new GarvoraDialog
        {
            Title = LookupStrings.UnknownTitle(code),
            Content = body,
            ShowSecondary = false,
            PrimaryText = TsdShellStrings.Back
        };
        await GarvoraDialogs.ShowAsync(_body, dialog);
        // Поле диалога могло оставить флаг ввода текста; снимаем его сами.
        _ctx.SetTextInputActive(false);
        if (picked is { } p0)
            await Guarded(async () =>
            {
                // The session binding comes first; the catalog attempt in BindMessageAsync only
                // affects the message text.
                await _c.BindCodeAsync(code, p0);
                _current = p0;
                _lastUnknown = null;
                _ctx.Feedback(TsdScanEventClass.Ok);
                _msg = (await BindMessageAsync(code, p0), false);
            });
    }

    // Код привязан в сессии; дополнительно он пробует попасть в справочник.
    // Если это недоступно, сообщение объясняет почему.
    private async Task<string> BindMessageAsync(string code, StProduct p)
    {
        var look = _ctx.Meta() is { } meta
            && meta.Operations.TryGetValue(TsdOperationKind.BarcodeCollect, out var found)
            ? found : null;
        var blocked = look is null || look.Enabled
            ? (_ctx.Online() ? null : LookupStrings.NeedsNetwork)
            : look.Reason == TsdBlockReason.Forbidden
                ? LookupStrings.NoRightCreate : LookupStrings.CreateDisabled;
        if (blocked is not null)
            return StocktakeStrings.BindSessionOnly(p.Name, blocked);
        var flow = new CatalogFlow(new TsdLookupBackend(_ctx.Api, _ctx.Who, _ctx.Locale));
        return await flow.AttachAsync(p.Id, code) switch
        {
            CatalogOutcome.Done => LookupStrings.Attached(p.Name),
            CatalogOutcome.Taken t => StocktakeStrings.BindSessionOnly(p.Name,
                LookupStrings.BarcodeTaken(t.Name)),
            CatalogOutcome.Denied d => StocktakeStrings.BindSessionOnly(p.Name,
                d.Code == "operation_disabled"
                    ? LookupStrings.CreateDisabled : LookupStrings.NoRightCreate),
            CatalogOutcome.Failed f => StocktakeStrings.BindSessionOnly(p.Name, f.Reason),
            _ => StocktakeStrings.BindSessionOnly(p.Name, LookupStrings.NeedsNetwork)
        };
    }

    // Диалог ввода количества; отмена возвращает null.
    private async Task<double?> QtyDialogAsync(string title, string name, string? hint,
        double? initial, bool enabled)
    {
        // Stays null unless the dialog closes with OK and a value above zero. For example "1,5"
        // gives 1.5, while "0", empty text or Cancel give null.
        double? result = null;
        var box = new TextBox
        {
            Text = initial?.ToString("0.####", CultureInfo.InvariantCulture) ?? "",
            MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = enabled,
            Margin = new Thickness(0, 8, 0, 4)
        };
        AutomationProperties.SetAutomationId(box, "tsd-stocktake-qty");
        AutomationProperties.SetName(box, title);
        DecimalOnly(box);
        InputFocus(box);
        // Ссылка вперёд: Enter в поле закрывает диалог.
        GarvoraDialog? dialog = null;
        var body = new StackPanel { MinWidth = 260 };
        body.Children.Add(TsdUx.Caption(hint is null ? name : name + " · " + hint));
        body.Children.Add(box);
        // Enter takes the value and requests an OK close, the same as the primary button.
        void Take()
        {
            result = ParseQty(box.Text) is > 0 and var q ? q : null;
            dialog?.RequestClose(true);
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            Take();
        };
        dialog = new GarvoraDialog
        {
            Title = title,
            Content = body,
            PrimaryText = StocktakeStrings.Save,
            SecondaryText = TsdShellStrings.No,
            IsPrimaryEnabled = enabled,
            PrimaryTestId = "tsd-stocktake-qty-ok",
            CloseOnBackdrop = false
        };
        // Значение читается при закрытии: и Enter, и кнопка дают одинаковый результат.
        dialog.CloseRequested += (_, ok) =>
        {
            if (ok)
                result = ParseQty(box.Text) is > 0 and var q ? q : null;
        };
        _ = await GarvoraDialogs.ShowAsync(_body, dialog);
        // The shell's text-input flag is cleared, since the field may have closed while it still
        // had focus.
        _ctx.SetTextInputActive(false);
        return result;
    }

    // Смена зоны счёта этого терминала.
    private async Task EditZoneAsync()
    {
        var (panel, box) = LookupUi.Field(_ctx, StocktakeStrings.ZoneField,
            "tsd-stocktake-zone-field", St.Zone ?? "", _ => { });
        box.MaxLength = 48;
        panel.MinWidth = 280;
        var ok = await GarvoraDialogs.ShowAsync(_body, new GarvoraDialog
        {
            Title = StocktakeStrings.ZoneChange,
            Content = panel,
            PrimaryText = StocktakeStrings.Save,
            SecondaryText = TsdShellStrings.No,
            CloseOnBackdrop = false
        });
        _ctx.SetTextInputActive(false);
        if (ok)
            _c.SetZone(box.Text);
        Render();
    }

    // QR-код сессии: другой терминал сканирует его, чтобы присоединиться.
    private async Task ShowCodeAsync()
    {
        var sid = St.SessionId;
        if (sid is null)
            return;
        var text = TsdContract.SessionLabel(sid);
        var body = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 260 };
        if (QrImage(text) is { } qr)
            body.Children.Add(qr);
        var caption = TsdUx.Caption(text);
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(caption);
        body.Children.Add(TsdUx.Caption(StocktakeStrings.ShowCodeHint));
        await GarvoraDialogs.ShowAsync(_body, new GarvoraDialog
        {
            Title = StocktakeStrings.ShowCode,
            Content = body,
            ShowSecondary = false,
            PrimaryText = TsdShellStrings.Back
        });
    }

    // Та же матрица, что у печатных этикеток, с тихой зоной в два модуля.
    private static Image? QrImage(string text)
    {
        var m = Barcodes.Qr(text);
        if (m is null)
            return null;
        const int quiet = 2;
        var size = m.Size + quiet * 2;
        // One byte per Gray8 pixel, so the stride passed to BitmapSource.Create equals size. White
        // (0xFF) is the background and dark modules become 0x00.
        var pixels = new byte[size * size];
        Array.Fill(pixels, (byte)0xFF);
        for (var y = 0; y < m.Size; y++)
            for (var x = 0; x < m.Size; x++)
                if (m[x, y])
                    pixels[(y + quiet) * size + x + quiet] = 0x00;
        var src = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8,
            null, pixels, size);
        // A frozen bitmap is immutable and can be shared across threads.
        src.Freeze();
        var img = new Image { Source = src, Width = 240, Height = 240,
            Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
        // Nearest-neighbour scaling keeps module edges hard instead of blurring them.
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
        AutomationProperties.SetAutomationId(img, "tsd-stocktake-qr");
        AutomationProperties.SetName(img, text);
        return img;
    }

    // Мультискан: камера собирает пачку кодов, подтверждение отправляет её
    // в разбивку по товарам.
    private async Task MultiscanAsync()
    {
        if (Closed)
            return;
        // The inline camera is removed before the dialog camera opens.
        _camera.Child = null;
        IReadOnlyList<ScanEvent>? got = null;
        var view = new CameraScannerView
        {
            Mode = CameraScanMode.Multi,
            ShowModePicker = false,
            Height = 380,
            MinWidth = 420
        };
        // Диалог создаётся до обработчика: по подтверждению закрывает себя же.
        var dialog = new GarvoraDialog
        {
            Title = StocktakeStrings.Multiscan,
            Content = view,
            ShowSecondary = false,
            PrimaryText = TsdShellStrings.Back
        };
        view.MultiConfirmed += delegate(IReadOnlyList<ScanEvent> list)
        {
            // Only the confirmed batch is kept; closing with Back leaves got null and records
            // nothing.
            got = list;
            dialog.RequestClose(false);
        };
        _multi = true;
        try { await GarvoraDialogs.ShowAsync(_body, dialog); }
        finally { _multi = false; }
        if (got is not { Count: > 0 } scans)
            return;
        var opts = _ctx.ClassifyOptions;
        // Every event is classified with the same options before tallying, with the last product
        // as context.
        var tally = _scan.Tally(scans.Select(e => e.Classify(opts)).ToList(), _current);
        await BoxesAsync(tally);
    }

    // Разбивка пачки по товарам. Коды маркировки уходят как есть, пачками;
    // для остальных количество можно поправить перед записью.
    private async Task BoxesAsync(BoxResult b)
    {
        var st = St;
        var edits = new Dictionary<string, TextBox>(StringComparer.Ordinal);
        var body = new StackPanel { MinWidth = 320 };
        foreach (var t in b.Tallies)
        {
            body.Children.Add(TsdUx.Text(
                st.Products.GetValueOrDefault(t.ProductId)?.Name ?? t.ProductId,
                "Garvora.Text.Body", null, bold: true));
            body.Children.Add(TsdUx.Caption(t.PerBox is { } pb
                ? StocktakeStrings.BoxesRow(t.Boxes, Fmt(pb))
                : StocktakeStrings.BoxesNoPack(t.Boxes)));
            // Rows backed by marking codes are read-only, since their quantity is the number of
            // codes.
            var box = new TextBox { Text = t.Qty is { } q ? Fmt(q) : "",
                MinHeight = 40, MaxLength = 10, Margin = new Thickness(0, 4, 0, 8),
                IsEnabled = !(b.CodeMap.GetValueOrDefault(t.ProductId) is { Count: > 0 }),
                VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(box,
                "tsd-stocktake-box-" + t.ProductId);
            AutomationProperties.SetName(box, st.Products.GetValueOrDefault(t.ProductId)?.Name
                ?? t.ProductId);
            DecimalOnly(box);
            InputFocus(box);
            edits[t.ProductId] = box;
            body.Children.Add(box);
        }
        // Warning lines only; these codes are not recorded.
        if (b.SsccWithoutProduct > 0)
            body.Children.Add(LookupUi.Colored(
                StocktakeStrings.SsccNeedsProduct(b.SsccWithoutProduct), Warning, null, false));
        if (b.Unresolved.Count > 0)
            body.Children.Add(LookupUi.Colored(
                StocktakeStrings.UnresolvedCodes(b.Unresolved.Count), Warning, null, false));

        var dialog = new GarvoraDialog
        {
            Title = StocktakeStrings.MultiscanTitle,
            Content = new ScrollViewer { Content = body, MaxHeight = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryText = StocktakeStrings.ConfirmAdd,
            SecondaryText = TsdShellStrings.No,
            CloseOnBackdrop = false,
            IsPrimaryEnabled = b.Tallies.Count > 0,
            PrimaryTestId = Id("tsd-stocktake-box-ok")
        };
        var ok = await GarvoraDialogs.ShowAsync(_body, dialog);
        _ctx.SetTextInputActive(false);
        if (!ok)
            return;
        var rows = b.Tallies.Select(t =>
            (t, qty: ParseQty(edits[t.ProductId].Text) ?? 0)).ToList();
        await Guarded(async () =>
        {
            foreach (var (t, qty) in rows)
            {
                var p = St.Products.GetValueOrDefault(t.ProductId);
                // A product missing from the catalog at write time is skipped.
                if (p is null)
                    continue;
                var codes = b.CodeMap.GetValueOrDefault(t.ProductId) ?? Array.Empty<string>();
                if (codes.Count > 0)
                {
                    // Each chunk of at most 1000 codes becomes one scan whose quantity is the
                    // chunk length. For example, 2500 codes give 1000, 1000 and 500.
                    foreach (var chunk in codes.Chunk(1000))
                        await _c.ScanAsync(p, chunk.Length, _cell, chunk, null, null);
                    continue;
                }
                if (qty > 0)
                    await _c.ScanAsync(p, qty, _cell, null, t.Boxes,
                        t.Ssccs is { Count: 1 } ssccs ? ssccs[0] : null);
            }
            // One Ok signal for the whole batch. A journal failure stops the loop and shows the
            // error, keeping the rows already written.
            _ctx.Feedback(TsdScanEventClass.Ok);
        });
    }

    /// <summary>
    /// Returns the test id unchanged.
    /// </summary>
    private static string Id(string testId) => testId;

    // ---- Строки и оболочка ----

    private static UIElement ProductRow(string name, string? detail, string testId,
        Action? onClick)
    {
        var col = new StackPanel();
        col.Children.Add(TsdUx.Text(name, "Garvora.Text.Body"));
        if (detail is not null)
            col.Children.Add(TsdUx.Caption(detail));
        if (onClick is null)
        {
            col.Margin = new Thickness(0, 6, 0, 6);
            return TsdUx.Group(testId, col, name);
        }
        var card = TsdUx.CardButton(col, testId, name, onClick);
        card.Margin = new Thickness(0, 2, 0, 2);
        return card;
    }

    /// <summary>
    /// Status chip aligned left. Its automation name is the text, and the automation id is set only
    /// when given.
    /// </summary>
    private static Garvora.UI.Controls.StatusChip Chip(string text, StatusTone tone,
        string? testId = null)
    {
        var c = new Garvora.UI.Controls.StatusChip
        {
            Label = text, Tone = tone, Margin = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        if (testId is not null)
            AutomationProperties.SetAutomationId(c, testId);
        AutomationProperties.SetName(c, text);
        return c;
    }

    /// <summary>
    /// Overwrites the element's margin and returns the same element, for use inline in Add calls.
    /// </summary>
    private static FrameworkElement Padded(FrameworkElement e)
    {
        e.Margin = new Thickness(0, 8, 0, 8);
        return e;
    }

    /// <summary>
    /// Removes the element from a parent Panel; other parent kinds are left as they are.
    /// </summary>
    private static void Detach(FrameworkElement e)
    {
        if (e.Parent is Panel p)
            p.Children.Remove(e);
    }

    // Фокус в поле сообщает оболочке, что идёт ввод текста.
    private void InputFocus(TextBox box)
    {
        // The flag follows keyboard focus, so the shell knows while an input field here has focus.
        box.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        box.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
    }

    // Только цифры и разделители, вставка тем же правилом.
    private void DecimalOnly(TextBox box)
    {
        // Typed text is allowed only when every character is a digit, a comma or a dot. Repeated
        // separators still pass, for example "1,2.3"; ParseQty then returns null for it.
        box.PreviewTextInput += (_, e) =>
            e.Handled = !e.Text.All(ch => char.IsDigit(ch) || ch is ',' or '.');
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            // Pasted strings follow the same rule; non-string data passes through.
            if (e.DataObject.GetData(typeof(string)) is string s
                && s.Any(ch => !char.IsDigit(ch) && ch is not (',' or '.')))
                e.CancelCommand();
        });
    }

    /// <summary>
    /// Accepts a comma or a dot as decimal separator by turning commas into dots and parsing with
    /// the invariant culture. "12,5" gives 12.5, and "1.234,5" becomes "1.234.5" and gives null.
    /// </summary>
    private static double? ParseQty(string text) =>
        double.TryParse(text.Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : null;

    /// <summary>
    /// Like ParseQty, but accepts only values from 0 to 1,000,000 inclusive; anything else is null.
    /// </summary>
    internal static double? ParseDialogQty(string text) =>
        ParseQty(text) is { } v && v >= 0 && v <= 1e6 ? v : null;

    private static string Fmt(double v) => MovesModel.FmtQty(v);

    /// <summary>
    /// Short reason text for a failed API result: the server code, "network" or "unauthorized". Any
    /// other result type maps to "ok".
    /// </summary>
    private static string ReasonOf<T>(TsdApiResult<T> r) => r switch
    {
        TsdApiResult<T>.Failed f => f.Code,
        TsdApiResult<T>.Network => "network",
        TsdApiResult<T>.Unauthorized => "unauthorized",
        _ => "ok"
    };
}
