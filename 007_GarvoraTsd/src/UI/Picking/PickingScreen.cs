/*
 * Runs the terminal's picking workflow: a list of pick jobs, and for an opened job three tabs for
 * the route, the places (boxes) and the check. PickingController owns all state. The screen
 * subscribes to its Changed event and to its store's Changed event, and each change ends in
 * Render, which rebuilds the banners, header and body from the controller's State and View. Scans
 * come in through a hub claim taken on Loaded. OnScanAsync turns each code into a PickScan, passes
 * it to the controller, then plays the returned feedback and shows the message. A 15-second poll
 * and a network listener keep the open job and the outbox current, and both are unhooked on
 * Unloaded. Typed text survives rebuilds through fields, or because body rebuilds are deferred
 * while a body TextBox has focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Garvora.Print;
using Garvora.Print.Label;
using Garvora.Print.Queue;
using Garvora.Print.Render;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Garvora.Tsd.Picking;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.Tsd.UI.Print;

namespace Garvora.Tsd.UI.Picking;

/// <summary>Пикинг: список заданий, маршрут, места и проверка.</summary>
public sealed class PickingScreen : UserControl
{
    /// <summary>
    /// Poll period in milliseconds: 15000 means the open job is refreshed every 15 seconds, and
    /// only while it is not final and the terminal is online.
    /// </summary>
    public const int PollMs = 15000;

    private readonly Garvora.Tsd.Shell.TsdOperationContext _ctx;
    /// <summary>
    /// Single source of picking state; the screen only reads State, View and OutboxCount and calls
    /// its actions.
    /// </summary>
    private readonly PickingController _c;
    private readonly ScreenScaffold _scaffold;
    private readonly WrapPanel _banners = new() { Margin = new Thickness(16, 4, 16, 0) };
    private readonly StackPanel _head = new();
    private readonly Border _camera = new() { Margin = new Thickness(16, 0, 16, 0) };  // встроенная камера
    private readonly DockPanel _inputRow = new() { LastChildFill = true, Margin = new Thickness(16, 4, 16, 4) };
    private readonly TextBox _code = new() { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _qty = new() { Width = 120, MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 0, 0), Text = "1" };  // ручное количество, скан с ним
    private readonly TextBlock _message = TsdUx.Text("");
    private readonly StackPanel _body = new();
    private readonly Button _cameraButton;
    /// <summary>
    /// Filled lazily by ProductName and never cleared, so a name resolved once is reused for the
    /// life of the control.
    /// </summary>
    private readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);  // productId → имя
    /// <summary>
    /// Keyed by place number. Holds the digits-only draft of the weight the operator typed, so a
    /// Render that recreates the place cards does not lose it. An entry is removed once it is
    /// saved.
    /// </summary>
    private readonly Dictionary<int, string> _weights = new();   // весы по местам, что вводит оператор
    /// <summary>
    /// Created on the first Enter and reused across later Loaded/Unloaded cycles; only its Tick
    /// handler is added and removed.
    /// </summary>
    private DispatcherTimer? _poll;
    /// <summary>
    /// Scan hub claim held while the screen is loaded; disposing it on Unloaded stops scans from
    /// reaching OnScanAsync.
    /// </summary>
    private IDisposable? _claim;

    /// <summary>
    /// Not reset when a job is closed, so the next opened job starts on the tab last used.
    /// </summary>
    private Tab _tab = Tab.Route;
    private (string Text, bool Error)? _msg;    // ответ последнего скана
    private (string Text, bool Error)? _printNote;  // результат печати этикетки места
    /// <summary>
    /// Line id whose shortage form is open; CurrentCard shows the form only when this matches the
    /// current line.
    /// </summary>
    private string? _shortFor;     // строка, для которой раскрыта форма нехватки
    /// <summary>
    /// Text of the shortage quantity box, kept here because the box itself is recreated on every
    /// body rebuild.
    /// </summary>
    private string _shortText = "";
    /// <summary>
    /// Set when Render skipped the body rebuild because a body TextBox had focus; the
    /// LostKeyboardFocus handler uses it to run the deferred Render.
    /// </summary>
    private bool _bodyDirty;
    private Garvora.Print.PrintRuntime? _print;
    /// <summary>
    /// Makes Print attempt TsdPrint.For only once per control, so a runtime that failed to start is
    /// not retried on every render.
    /// </summary>
    private bool _printTried;

    /// <summary>
    /// ARGB colour for neutral prompts: the scan-item and substitute hints and the check-by-other
    /// note.
    /// </summary>
    private const uint Info = 0xFF2563EB;

    /// <summary>
    /// Production entry: the controller is built from the terminal context.
    /// </summary>
    public PickingScreen(Garvora.Tsd.Shell.TsdOperationContext ctx)
        : this(ctx, null)
    {
    }

    /// <summary>Контроллер внедряется для тестов; <paramref name="controller"/> <see langword="null"/> —
    /// сборка из контекста терминала.</summary>
    internal PickingScreen(Garvora.Tsd.Shell.TsdOperationContext ctx, PickingController? controller)
    {
        _ctx = ctx;
        // The settings and sync delegates are evaluated on each call, so a settings change takes
        // effect without rebuilding the controller. Background work runs through Task.Run.
        _c = controller ?? new PickingController(
            new ApiPickingBackend(ctx.Api), PickingScreens.StoreFor(ctx), ctx.Who,
            () => PickingScreens.RequireCellScan(ctx.Settings),
            () => PickingScreens.CheckByOther(ctx.Settings),
            () => PickingScreens.SyncFor(ctx).Schedule(),
            null, null,
            f => Task.Run(f),
            ctx.Online);

        // The control itself takes no focus; keyboard focus goes straight to its inner fields.
        IsTabStop = false;
        AutomationProperties.SetAutomationId(_message, "tsd-pick-msg");
        _message.Margin = new Thickness(16, 2, 16, 2);
        // The camera button is shown only while a job is open or loading (see Render).
        _cameraButton = TsdUx.IconButton("\uE722", TsdShellStrings.Camera, "tsd-pick-camera",
            () =>
            {
                // второе нажатие закрывает встроенную камеру
                _camera.Child = _camera.Child == null ? LookupUi.InlineCamera(_ctx) : null;
            });
        // Reloads the open job if there is one, otherwise the job lists, then always attempts to
        // send the queued outbox.
        var refresh = TsdUx.IconButton("\uE72C", PickingStrings.Refresh, "tsd-pick-refresh",
            async () =>
            {
                if (_c.State.OpenId != null) await _c.RefreshOpenAsync();
                else await _c.RefreshListsAsync();
                await _c.SyncAsync();   // Refresh — явная попытка отправки очереди тоже
            });
        var back = TsdUx.IconButton("\uE72B", TsdShellStrings.Back, "tsd-pick-back", Back);
        // Back serves both the scaffold's own back action and the header back button, so both
        // behave the same.
        _scaffold = LookupUi.Scaffold(PickingStrings.Title, Back, BuildFrame(), _cameraButton, refresh, back);
        Content = _scaffold;

        // Controller events can arrive off the UI thread, so they are marshalled through
        // LookupUi.Ui. Controller changes go through OnChanged so that a server rejection is
        // handled before the redraw.
        _c.Changed += _ => LookupUi.Ui(this, OnChanged);
        _c.Store.Changed += _ => LookupUi.Ui(this, Render);
        // пока оператор в поле, перерисовка карточек откладывается — иначе фоновый Render стирал набранное
        _body.LostKeyboardFocus += (_, _) =>
        {
            // Runs the deferred Render only when focus has really left the body's text fields;
            // moving between two body TextBoxes keeps it deferred.
            if (_bodyDirty && !EditingInBody()) LookupUi.Ui(this, Render);
        };
        // Enter runs on every Loaded, including after the screen was unloaded and shown again.
        Loaded += async (_, _) => await Enter();
        // Undoes everything Enter hooked. Removing Tick keeps the timer from gaining a second
        // handler on the next Enter.
        Unloaded += (_, _) =>
        {
            _claim?.Dispose();
            _claim = null;
            _ctx.Runtime.Network.Changed -= OnNetwork;
            if (_poll != null) { _poll.Stop(); _poll.Tick -= OnPoll; }
        };
    }

    private async Task Enter()
    {
        // Claims the scan hub only if not already claimed, so a repeated Loaded does not claim
        // twice.
        if (_claim == null)
            _claim = _ctx.Hub.Claim(e => LookupUi.Ui(this, () => OnScanAsync(e)));
        _ctx.Runtime.Network.Changed += OnNetwork;
        // Reuses the timer made on an earlier visit instead of creating a second one.
        _poll ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PollMs) };
        _poll.Tick += OnPoll;
        _poll.Start();
        // First draw before any awaits, so the saved or loading state is visible while the lists
        // refresh.
        Render();
        await _c.RefreshListsAsync();
        // очередь из прошлого визита: вдруг сеть появилась, пока экран был закрыт
        await _c.SyncAsync();
        // If the sync left items queued, for example while offline, a background sync is scheduled
        // so they are not stuck until the next visit.
        if (_c.OutboxCount() > 0) PickingScreens.SyncFor(_ctx).Schedule();
    }

    private void Back()
    {
        // With a job open, Back closes the job, clears its short form and scan message, and starts
        // a list refresh without awaiting. With no job open, it leaves the screen.
        if (_c.State.OpenId != null) { _c.Close(); _shortFor = null; _msg = null; _ = _c.RefreshListsAsync(); }
        else _ctx.Close();
    }

    /// <summary>
    /// Redraws on every network change so the offline chip updates. When the network comes back, it
    /// pushes the outbox first and then reloads the lists.
    /// </summary>
    private void OnNetwork() => LookupUi.Ui(this, async () => { Render(); if (_ctx.Online()) { await _c.SyncAsync(); await _c.RefreshListsAsync(); } });

    /// <summary>Опрос открытого задания, пока оно не завершено и есть сеть.</summary>
    private async void OnPoll(object? sender, EventArgs e)
    {
        var st = _c.State;
        if (st.OpenId == null || !_ctx.Online()) return;
        // A handed-over or cancelled job no longer changes, so polling stops refreshing it.
        if (st.Open is { } o && PickStatuses.IsFinal(o.Status)) return;
        // A failed refresh is ignored here; the next tick tries again.
        try { await _c.RefreshOpenAsync(); } catch { }
    }

    private void OnChanged()
    {
        // отказ сервера подтверждается, иначе он показывался бы снова
        if (_c.State.ServerRejection is { } rej)
        {
            _ctx.Feedback(TsdScanEventClass.Blocked);
            // Shown as an error message with the reason decoded from the rejection code.
            _msg = (PickingStrings.LineRejected(PickingScreens.Reason(rej.Code)), true);
            _c.AckRejection();
        }
        Render();
    }

    private void Say(PickMsg? m)
    {
        // A null message clears the previous scan answer.
        _msg = m == null ? null : PickingScreens.MsgText(m);
        Render();
    }

    private UIElement BuildFrame()
    {
        AutomationProperties.SetAutomationId(_code, "tsd-pick-code");
        AutomationProperties.SetName(_code, TsdShellStrings.CodeField);
        _code.ToolTip = TsdShellStrings.ScanHint;
        // Tells the context that text input is active while the code field has focus, and clears
        // that when focus leaves.
        _code.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        _code.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
        _code.KeyDown += (_, e) =>
        {
            // Only Enter submits; it is marked handled so the key does nothing else in the field.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            SubmitCode();
        };
        AutomationProperties.SetAutomationId(_qty, "tsd-pick-qty");
        AutomationProperties.SetName(_qty, PickingStrings.Qty);
        _qty.ToolTip = PickingStrings.Qty;
        _qty.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        _qty.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
        // The add button submits the typed code the same way Enter does.
        var add = TsdUx.IconButton("\uE73E", TsdShellStrings.Add, "tsd-pick-code-add", SubmitCode);
        var row = TsdUx.Row(add, _qty);
        // The button row is docked right and added first, so the code box, added last, fills the
        // remaining width under LastChildFill.
        DockPanel.SetDock(row, Dock.Right);
        _inputRow.Children.Add(row);
        _inputRow.Children.Add(_code);   // занимает остаток

        // Fixed header order: status banners, job header, inline camera, input row, scan message.
        // The body scrolls below it.
        var head = new StackPanel();
        head.Children.Add(_banners);
        head.Children.Add(_head);
        head.Children.Add(_camera);
        head.Children.Add(_inputRow);
        head.Children.Add(_message);
        var top = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(head, Dock.Top);
        top.Children.Add(head);
        top.Children.Add(LookupUi.Scroll(_body));
        return top;
    }

    /// <summary>
    /// The field is cleared before the code is handed to the hub, so a slow handler cannot submit
    /// it twice. Empty or whitespace-only input is dropped.
    /// </summary>
    private void SubmitCode()
    {
        var code = _code.Text.Trim();
        _code.Text = "";
        if (code.Length > 0) _ctx.Hub.SubmitManual(code);
    }

    /// <summary>
    /// Returns the quantity for one scan: the parsed field value only when manual quantity is
    /// allowed and the value is positive, otherwise 1. A comma is read as a decimal point, so "2,5"
    /// gives 2.5, and "0" or "abc" give 1.
    /// </summary>
    private double ManualQty()
    {
        double qty = 1;
        if (_ctx.Settings.AllowManualQty &&
            double.TryParse(_qty.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var q) && q > 0) qty = q;
        // Reset after every read, so a typed quantity applies to a single scan only.
        _qty.Text = "1";
        return qty;
    }
    /// <summary>
    /// Same parsing as ManualQty, but with no positivity check or reset. It returns null when the
    /// text does not parse, for example an empty box.
    /// </summary>
    private static double? ParseQty(string text) =>
        double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : null;

    // ————————————————————————————————————————————————————— сканы

    private async Task OnScanAsync(ScanEvent e)
    {
        // State is read once here; later checks use this snapshot even though OpenAsync may change
        // it.
        var cls = e.Classify(_ctx.ClassifyOptions);
        var st = _c.State;

        // ещё не открыто — скан может быть только заданием
        if (st.Open == null)
        {
            // OpenId without Open means the job is still loading or failed to load, so the scan is
            // refused with blocked feedback.
            if (st.OpenId != null)          // грузится: не глотаем молча
            {
                _ctx.Feedback(TsdScanEventClass.Blocked);
                return;
            }
            // чужой скан — ответ, не беззвучие
            if (cls.Kind == ScanKind.PickList && cls.PickListId is { } open)
            {
                _ctx.Feedback(TsdScanEventClass.Ok);
                // Opens the scanned job. After the await, a place number carried in the same code
                // becomes the current place.
                await _c.OpenAsync(open);
                // код задания с номером места сразу выбирает место
                if (cls.PlaceNo is { } pn) _c.SetPlace(pn);
            }
            else _ctx.Feedback(TsdScanEventClass.Blocked);
            return;
        }

        // Maps the resolver's match to a PickScan. A product keeps its quantity and marking code.
        // An ambiguous match lists every candidate name. A label becomes a cell when it is a
        // product-kind barcode with a cell code, or a place when it is a pick list with a place
        // number; any other label or match is blocked.
        var pscan = CodeResolver.Resolve(_ctx.Snapshot, _ctx.Scope, cls) switch
        {
            CodeMatch.Product m => (PickScan)new PickScan.Product(m.Item.Id, m.Item.Name, m.Qty, m.MarkingCode),
            CodeMatch.Unknown u => new PickScan.Unknown(u.Code),
            CodeMatch.Ambiguous a => new PickScan.Blocked(TsdShellStrings.SeveralProducts(string.Join(", ", a.Products.Select(p => p.Name)))),
            CodeMatch.Label => cls.Kind == ScanKind.BarcodeProduct && cls.CellCode is { } cell
                ? new PickScan.Cell(cell, cls.WhId)
                : cls.Kind == ScanKind.PickList && cls.PickListId is { } plid && cls.PlaceNo is { } plno
                    ? new PickScan.Place(plid, plno)
                    : new PickScan.Blocked(TsdShellStrings.NotProductCode),
            _ => new PickScan.Blocked(TsdShellStrings.BadScan),
        };

        // ручное количество — только для товара без количества и маркировки при сборке
        var mode = _tab == Tab.Check ? PickMode.Check : PickMode.Route;
        // The manual quantity is read only for a plain product scan on the Route tab. For example,
        // a product with no quantity and no marking, scanned with "3" in the field, gives 3. On
        // the Check tab the field is left untouched and 1 is sent.
        var qty = pscan is PickScan.Product pp && pp.Qty == null && pp.Marking == null && mode == PickMode.Route ? ManualQty() : 1;
        var outcome = await _c.OnScanAsync(pscan, mode, qty);
        // Feedback and message come from the controller's outcome, so accepted and refused scans
        // both produce a response.
        _ctx.Feedback(outcome.Feedback);
        Say(outcome.Msg);
    }

    /// <summary>
    /// True when keyboard focus is a TextBox inside the body, such as the short form or a place
    /// weight box.
    /// </summary>
    private bool EditingInBody() => Keyboard.FocusedElement is TextBox tb && _body.IsAncestorOf(tb);

    // ——————————————————————————————————————————————————— рендер

    private void Render()
    {
        var st = _c.State;
        // View is null while no job is open or while it is still loading.
        var v = _c.View();
        var online = _ctx.Online();
        var waiting = _c.OutboxCount();

        // Shows the job's orders label in the title while a job view exists, otherwise the generic
        // screen title.
        _scaffold.Title = v != null ? PickingStrings.ListTitle(v.List.OrdersLabel) : PickingStrings.Title;
        _cameraButton.Visibility = st.OpenId != null ? Visibility.Visible : Visibility.Collapsed;

        // Banners are rebuilt each time: an offline warning, and a count of items waiting to be
        // sent when the outbox is not empty.
        _banners.Children.Clear();
        if (!online) _banners.Children.Add(Chip(TsdShellStrings.Offline, StatusTone.Warning));
        if (waiting > 0) _banners.Children.Add(Chip(PickingStrings.WaitingSend(waiting), StatusTone.Info,
            testId: "tsd-pick-waiting"));

        _head.Children.Clear();
        // ввод — только на рабочей детали; в готовых и списке шапка остаётся просмотром
        var canWork = v != null && !PickStatuses.IsFinal(v.Status) && _tab != Tab.Places;
        _inputRow.Visibility = canWork ? Visibility.Visible : Visibility.Collapsed;
        // The manual quantity box is shown only when the setting allows it and the Route tab is
        // active, matching where ManualQty is applied.
        _qty.Visibility = _ctx.Settings.AllowManualQty && _tab == Tab.Route ? Visibility.Visible : Visibility.Collapsed;
        if (v == null || PickStatuses.IsFinal(v.Status)) _camera.Child = null;  // открытая камера не висит над готовым
        if (v != null) RenderListHead(v, st);

        // ответ последнего скана — видимый, с id для проверки
        _message.Visibility = v != null && _msg is not null ? Visibility.Visible : Visibility.Collapsed;
        // The foreground is cleared first so an earlier error colour does not remain on a later
        // normal message. The automation name follows the text.
        if (_msg is { } mg) { _message.Text = mg.Text; _message.ClearValue(TextBlock.ForegroundProperty); if (mg.Error) _message.Foreground = TsdUx.Argb(0xFFDC2626); AutomationProperties.SetName(_message, mg.Text); }

        // перерисовка не пересоздаёт карточки, пока оператор правит поле: ввод выпал бы из фокуса
        if (EditingInBody()) { _bodyDirty = true; return; }
        // Reaching this point means the body is rebuilt now, so no deferred redraw is pending.
        _bodyDirty = false;

        _body.Children.Clear();
        if (v == null && st.OpenId != null)     // грузится или не открылось — ждать вечно нельзя
        {
            // A null error means still loading and shows an ellipsis. "offline_empty" means no
            // saved copy is available offline. Any other code shows a load failure with the
            // decoded reason.
            _body.Children.Add(st.OpenError switch
            {
                null => Padded(TsdUx.Muted("…")),
                "offline_empty" => Padded(TsdUx.Text(PickingStrings.NoSaved)),
                var e => Padded(LookupUi.Colored(PickingStrings.LoadFailed(PickingScreens.Reason(e)),
                        0xFFDC2626)),
            });
            return;
        }
        // With no job open or loading, the body shows the job lists.
        if (v == null) { RenderLists(st); return; }

        // Check is the default branch, so any tab other than Route and Places renders the check
        // view.
        switch (_tab)
        {
            case Tab.Route: RenderRoute(v, st); break;
            case Tab.Places: RenderPlaces(v, st); break;
            default: RenderCheck(v, st); break;
        }
    }

    private static UIElement Chip(string text, StatusTone tone, string? testId = null)
    {
        var chip = new StatusChip { Label = text, Tone = tone, Margin = new Thickness(0, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Left };
        // The automation id and name are set only when a test id is given; most chips stay
        // untagged.
        if (testId != null) { AutomationProperties.SetAutomationId(chip, testId); AutomationProperties.SetName(chip, text); }
        return chip;
    }
    /// <summary>
    /// Sets a symmetric margin and returns the same element, so it can wrap a constructor call
    /// inline.
    /// </summary>
    private static T Padded<T>(T e, double h = 16, double v = 16) where T : FrameworkElement
    { e.Margin = new Thickness(h, v, h, v); return e; }
    /// <summary>
    /// The automation name is taken from the text at this moment and does not follow later text
    /// changes.
    /// </summary>
    private static TextBlock Tagged(TextBlock t, string testId)
    { AutomationProperties.SetAutomationId(t, testId); AutomationProperties.SetName(t, t.Text); return t; }
    private void Add(UIElement e) => _body.Children.Add(e);

    private string NameOf(PickLine l) => l.Name ?? ProductName(l.ProductId);
    /// <summary>
    /// Lookup order: cache, catalogue snapshot in the current scope, a line of the open job with
    /// the same product, then the id itself. Whatever is found is cached, including the id
    /// fallback, so an id shown once keeps being shown.
    /// </summary>
    private string ProductName(string id)
    {
        if (_names.TryGetValue(id, out var known)) return known;
        var name = _ctx.Snapshot.Product(_ctx.Scope, id)?.Name ?? _c.State.Open?.Lines.FirstOrDefault(l => l.ProductId == id)?.Name ?? id;
        _names[id] = name;
        return name;
    }

    // ——————————————————————————————— список заданий

    private void RenderLists(PickingState st)
    {
        // A saved-copy note with its time comes first when the lists were loaded from storage.
        if (st.ListsSavedAtMs is { } saved)
            Add(Padded(LookupUi.Colored(PickingStrings.SavedCopy(PickingScreens.TimeOf(saved)), 0xFFD97706), 16, 0));
        // The ellipsis appears only when loading with nothing to show; a refresh over existing
        // lists keeps the cards visible.
        if (st.Loading && st.Lists.Count == 0) { Add(Padded(TsdUx.Muted("…"))); return; }
        // The offline-without-copy case is checked before the general error case, because both are
        // set in ListsError.
        if (st.ListsError == "offline_empty")
            { Add(Padded(Tagged(TsdUx.Text(PickingStrings.NoSaved), "tsd-pick-lists-offline"))); return; }
        if (st.ListsError is { } err)
            { Add(Padded(LookupUi.Colored(PickingStrings.LoadFailed(PickingScreens.Reason(err)), 0xFFDC2626, "tsd-pick-lists-error"))); return; }
        if (st.Lists.Count == 0)
            { Add(Padded(Tagged(TsdUx.Text(PickingStrings.ListsEmpty), "tsd-pick-lists-empty"))); return; }

        var body = new StackPanel();
        foreach (var l in st.Lists)
            body.Children.Add(ListCard(l, l.Pickers.Contains(_c.MySub)));
        Add(TsdUx.Group("tsd-pick-lists", body));
    }

    private UIElement ListCard(PickList l, bool mine)
    {
        var id = l.Id;
        var body = new StackPanel();
        body.Children.Add(TsdUx.Split(TsdUx.Text(PickingStrings.ListTitle(l.OrdersLabel), bold: true),
            Chip(PickingScreens.StatusLabel(l.Status), PickingScreens.StatusTone(l.Status))));
        body.Children.Add(TsdUx.Caption(PickingStrings.OrdersLines(l.Orders.Count, l.LinesCount)));
        // Progress is optional; pending decisions are shown only when there are some.
        if (l.Progress is { } p)
        {
            body.Children.Add(TsdUx.Caption(PickingStrings.LinesDone(p.Done, p.Lines)));
            if (p.PendingDecisions > 0) body.Children.Add(LookupUi.Colored(
                PickingStrings.PendingDecisions(p.PendingDecisions), 0xFFD97706));
        }
        if (l.Pickers.Count > 0)
            body.Children.Add(TsdUx.Caption(PickingStrings.Pickers(l.Pickers.Count) + (mine ? " · " + PickingStrings.Mine : "")));
        // черновик сразу берётся в работу
        var act = l.Status == PickStatus.New
            ? TsdUx.Button(PickingStrings.Take, "tsd-pick-take-" + id, async () => { await _c.OpenAsync(id); await _c.TakeAsync(); }, ButtonKind.Primary)
            : TsdUx.Button(PickStatuses.IsCheckable(l.Status) ? PickingStrings.TabCheck : mine ? PickingStrings.ContinueWork : PickingStrings.Open,
                "tsd-pick-open-" + id, () => _ = _c.OpenAsync(id));
        act.HorizontalAlignment = HorizontalAlignment.Right;
        act.Margin = new Thickness(0, 6, 0, 0);
        body.Children.Add(act);

        // вся карточка — открыть
        var card = TsdUx.CardButton(body, "tsd-pick-list-" + id, PickingStrings.ListTitle(l.OrdersLabel),
            () => _ = _c.OpenAsync(id));
        card.Margin = new Thickness(12, 6, 12, 6);
        return card;
    }

    // ——————————— шапка: прогресс, статус, наборы вкладок

    private void RenderListHead(PickView v, PickingState st)
    {
        // Saved-copy and error notes can appear above a job that is already displayed, for example
        // when a refresh failed over a stored copy.
        if (st.OpenSavedAtMs is { } saved)
            _head.Children.Add(Padded(LookupUi.Colored(PickingStrings.SavedCopy(PickingScreens.TimeOf(saved)), 0xFFD97706), 16, 0));
        if (st.OpenError is { } err)
            _head.Children.Add(Padded(LookupUi.Colored(PickingStrings.LoadFailed(PickingScreens.Reason(err)), 0xFFDC2626), 16, 0));
        // статус и прогресс — одной строкой, узкий экран переносит её
        var progress = Tagged(TsdUx.Text(PickingStrings.LinesDone(v.Summary.Done, v.Summary.Lines), "Garvora.Text.Body", null, false, false),
            "tsd-pick-progress");
        progress.VerticalAlignment = VerticalAlignment.Center;
        progress.Margin = new Thickness(0, 0, 8, 0);
        var sw = TsdUx.Wrap(
            Chip(PickingScreens.StatusLabel(v.Status), PickingScreens.StatusTone(v.Status), "tsd-pick-status"),
            progress);
        // Adds a warning chip only when decisions are pending.
        if (v.Summary.Pending > 0) sw.Children.Add(Chip(PickingStrings.PendingDecisions(v.Summary.Pending), StatusTone.Warning));
        sw.Margin = new Thickness(16, 4, 16, 4);
        _head.Children.Add(sw);

        // Taking the job is offered only to someone not already on it, and only before it is
        // checkable or final.
        if (!v.Mine && !PickStatuses.IsFinal(v.Status) && !PickStatuses.IsCheckable(v.Status))
        {
            var take = TsdUx.Button(PickingStrings.Take, "tsd-pick-take", () => _ = _c.TakeAsync(), ButtonKind.Primary);
            var row = TsdUx.Split(TsdUx.Caption(PickingStrings.TakeHint), take);
            row.Margin = new Thickness(16, 0, 16, 4);
            _head.Children.Add(row);
        }

        // Tab chips; the active one is marked and SetTab redraws.
        var tabs = TsdUx.Wrap(
            TsdUx.Chip(PickingStrings.TabRoute, _tab == Tab.Route, "tsd-pick-tab-route", () => SetTab(Tab.Route)),
            TsdUx.Chip(PickingStrings.TabPlaces, _tab == Tab.Places, "tsd-pick-tab-places", () => SetTab(Tab.Places)),
            TsdUx.Chip(PickingStrings.TabCheck, _tab == Tab.Check, "tsd-pick-tab-check", () => SetTab(Tab.Check)));
        tabs.Margin = new Thickness(12, 0, 12, 0);
        _head.Children.Add(tabs);
    }

    /// <summary>
    /// Redraws at once so the body and input visibility follow the new tab.
    /// </summary>
    private void SetTab(Tab t) { _tab = t; Render(); }

    // ——————————————————————————————— вкладка «Маршрут»

    /// <summary>Маршрут: текущее место, текущая линия и все линии задания.</summary>
    private void RenderRoute(PickView v, PickingState st)
    {
        var cur = v.Current;
        var cursor = st.Cursor;
        var final = PickStatuses.IsFinal(v.Status);
        // пустой маркер вкладки с id
        Add(TsdUx.Group("tsd-pick-route", new Border { Height = 0 }));
        // The place, new-place, undo and position controls are hidden once the job is final.
        if (!final)
        {
            var placeText = cursor.PlaceNo is { } np ? PickingStrings.Place(np) : PickingStrings.NoPlace;
            var place = Tagged(TsdUx.Text(PickingStrings.CurrentPlace(placeText), bold: true), "tsd-pick-current-place");
            place.Margin = new Thickness(16, 4, 16, 0);
            Add(place);
            var newPlace = LookupUi.TextButton(PickingStrings.NewPlace, "tsd-pick-new-place", () => _c.NewPlace());
            // Undo shows the controller's answer in the scan message line.
            var undo = LookupUi.TextButton(PickingStrings.Undo, "tsd-pick-undo", async () => Say((await _c.UndoAsync()).Msg));
            var pnRow = TsdUx.Row(newPlace, undo);
            pnRow.Margin = new Thickness(4, 0, 4, 0);
            Add(pnRow);
            // Shows the cell where the cursor is, when one has been scanned.
            if (cursor.Cell is { } at) { var yAt = TsdUx.Caption(PickingStrings.YouAreAt(at)); yAt.Margin = new Thickness(16, 0, 16, 0); Add(yAt); }
        }

        if (cur != null && !final) Add(CurrentCard(v, cur, cursor));
        // No current line on a working job means every line is covered; the text depends on
        // whether decisions are still pending.
        if (cur == null && !final)
        {
            var done = Tagged(TsdUx.Text(
                v.Summary.Pending > 0 ? PickingStrings.AllPickedWaiting : PickingStrings.AllPicked, bold: true), "tsd-pick-all-picked");
            Add(Padded(done));
        }
        if (v.Status == PickStatus.HandedOver) Add(Padded(LookupUi.Colored(PickingStrings.HandedOverNote, 0xFF16A34A)));
        if (v.Status == PickStatus.Cancelled) Add(Padded(LookupUi.Colored(PickingStrings.CancelledNote, 0xFFDC2626)));

        foreach (var l in v.List.Lines)
        {
            // The current line's name is bold. Lines without state produce no row and are skipped
            // along with their divider.
            var row = LineRow(v, l, l.LineId == cur?.LineId);
            if (row == null) continue;
            Add(row);
            Add(TsdUx.Divider());
        }
    }

    private UIElement CurrentCard(PickView v, PickLine cur, PickCursor cursor)
    {
        // A line with no state yet is treated as having 0 remaining.
        var st = v.States.GetValueOrDefault(cur.LineId);
        var body = new StackPanel();
        body.Children.Add(TsdUx.Text(cur.Cell != null ? PickingStrings.CellNeed(cur.Cell) : PickingStrings.NoCell, "Garvora.Text.Title", null, true));
        body.Children.Add(TsdUx.Text(NameOf(cur), bold: true));
        var order = v.List.Orders.FirstOrDefault(o => o.OrderId == cur.OrderId);
        if (order != null) body.Children.Add(TsdUx.Caption(PickingStrings.Order(order.Label)));
        body.Children.Add(Tagged(TsdUx.Text(
            PickingStrings.LeftOf(PickingScreens.FmtQty(st?.Remaining ?? 0), PickingScreens.FmtQty(cur.Qty), cur.Unit ?? "")),
            "tsd-pick-current-left"));
        // The cell prompt appears when the line names a cell and the cursor is elsewhere; a line
        // without a cell never asks for one.
        var wrongCell = cur.Cell != null && cursor.Cell != cur.Cell;
        // Order of hints: an armed substitute for this line wins, then a wrong cell, then the
        // plain scan-item prompt.
        body.Children.Add(cursor.SubstituteFor == cur.LineId
            ? TsdUx.Text(PickingStrings.SubstituteHint(NameOf(cur)), color: TsdUx.Argb(Info))
            : wrongCell
            ? LookupUi.Colored(PickingStrings.ScanCellFirst(cur.Cell!), 0xFFD97706)
            : TsdUx.Text(PickingStrings.ScanItem, color: TsdUx.Argb(Info)));

        // нехватка — форма с фактическим количеством
        if (_shortFor == cur.LineId)
        {
            var ql = TsdUx.Text(PickingStrings.ShortTitle, bold: true);
            ql.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(ql);
            // Built from _shortText so a rebuild keeps what was typed; TextChanged writes every
            // edit back.
            var box = new TextBox { Text = _shortText, Width = 120, MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(box, "tsd-pick-short-qty");
            AutomationProperties.SetName(box, PickingStrings.Qty);
            box.TextChanged += (_, _) => _shortText = box.Text;
            box.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
            box.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
            var send = TsdUx.Button(PickingStrings.ShortSend, "tsd-pick-short-send",
                async () =>
                {
                    // The parsed quantity can be null when the box does not parse, and is passed
                    // to the controller as is.
                    var q = ParseQty(_shortText);
                    _shortFor = null;   // одно действие — одна нехватка
                    Say((await _c.ReportShortAsync(cur.LineId, q)).Msg);
                }, ButtonKind.Primary);
            send.Margin = new Thickness(8, 0, 0, 0);
            body.Children.Add(TsdUx.Row(box, send));
            // Cancel closes the form without sending; the typed text stays in _shortText until the
            // form is opened again.
            var back = LookupUi.TextButton(PickingStrings.Cancel, null, () => { _shortFor = null; Render(); });
            back.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(back);
        }

        // действия по текущей линии: нехватка, замена, пропуск
        var armed = cursor.SubstituteFor == cur.LineId;
        // Toggles the shortage form. Opening it prefills the box with the formatted remaining
        // quantity of the line.
        var shortBtn = TsdUx.Button(PickingStrings.Short, "tsd-pick-short", () =>
        {
            if (_shortFor == cur.LineId) _shortFor = null;
            else { _shortFor = cur.LineId; _shortText = PickingScreens.FmtQty(st?.Remaining ?? 0); }
            Render();
        });
        // The same button arms a substitute for this line, or cancels it when already armed.
        var sub = TsdUx.Button(armed ? PickingStrings.Cancel : PickingStrings.Substitute, "tsd-pick-substitute",
            () =>
            {
                // Disarming sends no message, so the previous scan answer stays visible.
                if (armed) { _c.ArmSubstitute(null); return; }
                _c.ArmSubstitute(cur.LineId);
                Say(new PickMsg.SubstituteArmed(NameOf(cur)));
            });
        sub.Margin = new Thickness(8, 0, 8, 0);
        // Skip hands the line to the controller; the next redraw shows whichever line becomes
        // current.
        var skip = LookupUi.TextButton(PickingStrings.Skip, "tsd-pick-skip", () => _c.Skip(cur.LineId));
        var bar = TsdUx.Wrap(shortBtn, sub, skip);
        bar.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(bar);
        var hi = new Border();
        // Background and border come from theme resources, so the card follows the active theme.
        hi.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        hi.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        hi.Child = body; hi.Padding = new Thickness(12); hi.Margin = new Thickness(12);
        hi.CornerRadius = new CornerRadius(10); hi.BorderThickness = new Thickness(1);
        return TsdUx.Group("tsd-pick-current", hi, NameOf(cur));
    }

    private UIElement? LineRow(PickView v, PickLine l, bool highlighted)
    {
        // Returns null for a line that has no computed state.
        if (!v.States.TryGetValue(l.LineId, out var st)) return null;
        var body = new StackPanel();
        var name = TsdUx.Text($"{l.Route}. {NameOf(l)}", bold: highlighted);
        // Shows covered against ordered quantity, tagged per line id.
        var qty = Tagged(TsdUx.Text($"{PickingScreens.FmtQty(st.Covered)} / {PickingScreens.FmtQty(l.Qty)}", "Garvora.Text.Body", null, false, false), "tsd-pick-line-qty-" + l.LineId);
        qty.Margin = new Thickness(8, 0, 0, 0);
        body.Children.Add(TsdUx.Split(name, qty));
        var sub = new List<string>();
        if (l.Cell is { } cell) sub.Add(PickingStrings.CellNeed(cell));
        var order = v.List.Orders.FirstOrDefault(o => o.OrderId == l.OrderId);
        if (order != null) sub.Add(PickingStrings.Order(order.Label));
        if (sub.Count > 0) body.Children.Add(TsdUx.Caption(string.Join(" · ", sub)));

        var chips = new List<(string Text, StatusTone Tone)>();
        // Cancelled and done are exclusive. The other chips can stack, and the 1e-9 threshold
        // treats floating-point residue as zero.
        if (st.Cancelled) chips.Add((PickingStrings.LineCancelled, StatusTone.Danger));
        else if (st.Done) chips.Add((PickingStrings.LineDone, StatusTone.Success));
        if (st.ShortOpen > 1e-9) chips.Add((PickingStrings.LineShortOpen(PickingScreens.FmtQty(st.ShortOpen)), StatusTone.Warning));
        if (st.ShortAccepted > 1e-9) chips.Add((PickingStrings.LineShortAccepted(PickingScreens.FmtQty(st.ShortAccepted)), StatusTone.Info));
        foreach (var (by, q) in st.SubstitutePending)
            chips.Add((PickingStrings.LineSubPending(ProductName(by), PickingScreens.FmtQty(q)), StatusTone.Warning));
        foreach (var (by, q) in st.SubstituteAccepted)
            chips.Add((PickingStrings.LineSubAccepted(ProductName(by), PickingScreens.FmtQty(q)), StatusTone.Info));
        if (st.ReturnQty > 1e-9) chips.Add((PickingStrings.LineReturn(PickingScreens.FmtQty(st.ReturnQty)), StatusTone.Warning));
        // A line rejected by the server also carries the decoded reason.
        if (v.RejectedByLine.GetValueOrDefault(l.LineId) is { } rej)
            chips.Add((PickingStrings.LineRejected(PickingScreens.Reason(rej)), StatusTone.Danger));
        if (chips.Count > 0)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var (text, tone) in chips) row.Children.Add(Chip(text, tone));
            body.Children.Add(row);
        }

        // решения по линии — для того, кто управляет заданием
        var final = PickStatuses.IsFinal(v.Status);
        // Decision buttons are offered only to someone who can manage the job, only when the line
        // awaits a decision, and only while the job is not final.
        if (v.List.CanManage && st.PendingDecision && !final)
        {
            var pid = l.LineId;
            var acts = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // Accepting a shortage is offered only when an open shortage exists; cancelling the
            // line is always offered in this block.
            if (st.ShortOpen > 1e-9)
                acts.Children.Add(LookupUi.TextButton(PickingStrings.AcceptShort, "tsd-pick-accept-short-" + pid, async () => Say(await _c.ResolveAsync(pid, PickDecision.AcceptShort))));
            if (st.SubstitutePending.Count > 0)
            {
                acts.Children.Add(LookupUi.TextButton(PickingStrings.AcceptSubstitute, "tsd-pick-accept-sub-" + pid, async () => Say(await _c.ResolveAsync(pid, PickDecision.AcceptSubstitute))));
                acts.Children.Add(LookupUi.TextButton(PickingStrings.RejectSubstitute, null, async () => Say(await _c.ResolveAsync(pid, PickDecision.RejectSubstitute))));
            }
            acts.Children.Add(LookupUi.TextButton(PickingStrings.CancelLine, null, async () => Say(await _c.ResolveAsync(pid, PickDecision.CancelLine))));
            body.Children.Add(acts);
        }

        var testId = "tsd-pick-line-" + l.LineId;
        // A line with something left on a working job becomes a borderless button that makes it
        // current. Other lines are plain groups.
        if (!final && st.Remaining > 1e-9)
        {
            // строка с остатком — кнопка без рамки, делает линию текущей
            var lid = l.LineId;
            var btn = TsdUx.CardButton(body, testId, NameOf(l), () => _c.Focus(lid),
                System.Windows.Media.Brushes.Transparent, System.Windows.Media.Brushes.Transparent, 0);
            btn.Margin = new Thickness(4, 0, 4, 0);
            return btn;
        }
        body.Margin = new Thickness(16, 8, 16, 8);
        return TsdUx.Group(testId, body, NameOf(l));
    }

    // —————————————————————————— печать этикетки места

    private Garvora.Print.PrintRuntime? Print()
    {
        // Returns the cached result after the first attempt, including a cached null when startup
        // failed.
        if (_printTried) return _print;
        _printTried = true;
        try { _print = TsdPrint.For(_ctx.Runtime); } catch { _print = null; }
        return _print;
    }

    /// <summary>
    /// Resolves where labels go. The destination comes from the print setup together with the
    /// terminal's print.target and print.allowDevicePrint settings. A non-device destination uses
    /// the PC queue; a device destination uses the selected printer, or null when none is selected.
    /// </summary>
    private (PrintTarget?, PrintDestination?) PrintTargetFor(Garvora.Print.PrintRuntime? rt)
    {
        if (rt == null) return (null, null);
        var setup = rt.Setup.State;
        var settings = _ctx.Settings;
        var dest = PrintDestinationWire.Effective(setup.Destination,
            settings.String("print.target", "pc-queue"), settings.Bool("print.allowDevicePrint", true));
        var target = dest != PrintDestination.Device ? (PrintTarget)PrintTarget.Pc.Instance
            : setup.Selected is { } pr ? new PrintTarget.Device(pr.Id) : null;
        return (target, dest);
    }

    private async Task PrintPlaceAsync(PickView v, int placeNo, int lines)
    {
        var rt = Print();
        // Without a print runtime the button does nothing; PlaceCard offers it only when a runtime
        // exists.
        if (rt == null) return;
        var (target, _) = PrintTargetFor(rt);
        // A null target means the device destination has no printer selected, so the hint is shown
        // as an error note.
        if (target == null) { _printNote = (PickingStrings.PrintPc, true); Render(); return; }
        var setup = rt.Setup.State;
        var code = PickingStrings.Place(placeNo);
        // The label carries the place title, its line count, the orders label and the place code,
        // which is also the QR content.
        var data = new LabelData(code, null, false, null, PickingStrings.PlaceLines(lines),
            v.List.OrdersLabel, null, null, null, null, v.List.PlaceLabel(placeNo));
        var fields = new LabelFields { Name = true, Barcode = false, BarcodeText = false, Unit = false,
            Category = true, Storage = true, Qr = true };
        PrintJob? job;
        try { job = await rt.PrintAsync(code, data, new LabelSettings(LabelTemplate.Warehouse, setup.WidthMm, setup.HeightMm, fields,
            Symbology.Auto, setup.FontScale), copies: 1, target: target); } catch { job = null; }
        // The note persists across redraws until the next print replaces it.
        _printNote = job != null ? (PickingStrings.Printed, false) : (PickingStrings.PrintFailed, true);
        Render();
    }

    // ——————————————————————————— вкладка «Места»

    /// <summary>Места задания: вес, код места и печать его этикетки.</summary>
    private void RenderPlaces(PickView v, PickingState st)
    {
        Add(TsdUx.Group("tsd-pick-places", new Border { Height = 0 }));
        var final = PickStatuses.IsFinal(v.Status);
        // Shows the cursor's place number, or that no place is chosen.
        var cur = TsdUx.Text(st.Cursor.PlaceNo is { } np ? PickingStrings.CurrentPlace(PickingStrings.Place(np)) : PickingStrings.NoPlace);
        // New-place is offered only while the job is not final.
        FrameworkElement head = final ? cur
            : TsdUx.Split(cur, LookupUi.TextButton(PickingStrings.NewPlace, "tsd-pick-places-new",
                () => _c.NewPlace()));
        head.Margin = new Thickness(16, 4, 16, 4);
        Add(head);
        var rt = Print();
        // Covers both a missing runtime and a device destination without a selected printer.
        if (PrintTargetFor(rt).Item1 == null)
        {
            var hint = Tagged(TsdUx.Caption(PickingStrings.PrintPc), "tsd-pick-print-hint");
            hint.Margin = new Thickness(16, 0, 16, 0);
            Add(hint);
        }
        if (_printNote is { } pn)
        {
            var note = LookupUi.Colored(pn.Text, pn.Error ? 0xFFDC2626 : 0xFF16A34A, "tsd-pick-print-note");
            note.Margin = new Thickness(16, 0, 16, 0);
            Add(note);
        }
        if (v.Places.Count == 0) { Add(Padded(Tagged(TsdUx.Text(PickingStrings.PlacesEmpty), "tsd-pick-places-empty"))); return; }
        // canPrint depends only on the runtime, so a card can offer printing while the target is
        // missing; pressing it then shows the note.
        foreach (var pl in v.Places) Add(PlaceCard(v, pl, final, rt != null));
    }

    private UIElement PlaceCard(PickView v, PickPlace pl, bool final, bool canPrint)
    {
        var no = pl.PlaceNo;
        // The place code appears both as a caption and as the QR beside it.
        var code = v.List.PlaceLabel(no);
        var body = new StackPanel();
        body.Children.Add(TsdUx.Text(PickingStrings.Place(no), bold: true));
        body.Children.Add(TsdUx.Caption(PickingStrings.PlaceLines(pl.LineIds.Count)));
        if (pl.WeightG is { } g) body.Children.Add(Tagged(TsdUx.Caption($"{PickingStrings.WeightG}: {g}"), $"tsd-pick-place-weight-{no}"));
        body.Children.Add(Tagged(TsdUx.Caption(code), $"tsd-pick-place-code-{no}"));
        var box = new StackPanel();
        box.Children.Add(TsdUx.Split(body, QrImage(code, 96)));   // код справа
        if (!final)
        {
            // набранный вес переживает перерисовку
            var input = _weights.TryGetValue(no, out var w) ? w : pl.WeightG?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            var weight = new TextBox
            {
                Text = input, MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = PickingStrings.WeightG,
            };
            AutomationProperties.SetAutomationId(weight, $"tsd-pick-place-weight-input-{no}");
            AutomationProperties.SetName(weight, PickingStrings.WeightG);
            // Only the stored draft is filtered: digits kept, at most 7. For example, "1 250 g" is
            // stored as "1250" while the box still shows the raw text. Seven digits always fit in
            // an int.
            weight.TextChanged += (_, _) => _weights[no] = new string(weight.Text.Where(char.IsDigit).Take(7).ToArray());
            weight.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
            weight.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
            var save = LookupUi.TextButton(PickingStrings.SaveWeight, $"tsd-pick-place-weight-save-{no}",
                async () =>
                {
                    // Parses the draft, or the box text when there is none. On success the draft
                    // is dropped and the weight is saved; an empty or unparsable value does
                    // nothing.
                    if (int.TryParse(_weights.GetValueOrDefault(no) ?? weight.Text,
                        System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var grams))
                    { _weights.Remove(no); await _c.SetPlaceWeightAsync(no, grams); }
                });
            var editRow = TsdUx.Split(weight, save);
            editRow.Margin = new Thickness(0, 4, 0, 0);
            box.Children.Add(editRow);
        }
        if (canPrint)
        {
            var lines = pl.LineIds.Count;
            var print = TsdUx.Button(PickingStrings.PrintLabel, $"tsd-pick-place-print-{no}",
                () => _ = PrintPlaceAsync(v, no, lines));
            print.HorizontalAlignment = HorizontalAlignment.Left;
            print.Margin = new Thickness(0, 4, 0, 0);
            box.Children.Add(print);
        }
        // вся карточка — выбрать это место
        var card = TsdUx.CardButton(box, $"tsd-pick-place-{no}", PickingStrings.Place(no),
            () => _c.SetPlace(no));
        card.Margin = new Thickness(12, 6, 12, 6);
        return card;
    }

    /// <summary>QR-код справа от подписи: модули рисуются векторно с полем в два модуля,
    /// Viewbox масштабирует до нужного размера.</summary>
    private static UIElement QrImage(string text, double size)
    {
        var qr = Barcodes.Qr(text);
        // When no QR can be built, an empty border takes its place.
        if (qr == null) return new Border();
        // Canvas side is the module count plus two quiet modules per edge; a 21-module code gives
        // a 25-unit canvas.
        var quiet = qr.Size + 4;
        var g = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (var y = 0; y < qr.Size; y++)
            for (var x = 0; x < qr.Size; x++)
                if (qr[x, y]) g.Children.Add(new RectangleGeometry(new Rect(x + 2, y + 2, 1, 1)));
        // Freezing makes the geometry read-only, which lets WPF render it without change tracking.
        g.Freeze();
        var canvas = new Canvas { Width = quiet, Height = quiet, Background = Brushes.White };
        canvas.Children.Add(new System.Windows.Shapes.Path { Data = g, Fill = Brushes.Black });
        // The Viewbox scales the canvas uniformly to the requested size, for example 25 units to
        // 96.
        var box = new Viewbox { Width = size, Height = size, Child = canvas, Stretch = Stretch.Uniform,
            Margin = new Thickness(8, 0, 0, 0) };
        RenderOptions.SetEdgeMode(canvas, EdgeMode.Aliased);  // модули резкими, без сглаживания
        return box;
    }

    // ————————————————————————————— вкладка «Проверка»

    /// <summary>Проверка собранного: прогресс по линиям и передача задания.</summary>
    private void RenderCheck(PickView v, PickingState st)
    {
        Add(TsdUx.Group("tsd-pick-check", new Border { Height = 0 }));
        var final = PickStatuses.IsFinal(v.Status);
        // Exactly one status note appears: handed over, cancelled, not yet checkable, or the check
        // progress with its hint.
        if (v.Status == PickStatus.HandedOver)
            Add(Padded(LookupUi.Colored(PickingStrings.HandedOverNote, 0xFF16A34A, "tsd-pick-handed-over", true)));
        else if (v.Status == PickStatus.Cancelled)
            Add(Padded(LookupUi.Colored(PickingStrings.CancelledNote, 0xFFDC2626)));
        else if (!PickStatuses.IsCheckable(v.Status))
            Add(Padded(Tagged(TsdUx.Text(PickingStrings.CheckNotReady), "tsd-pick-check-not-ready")));
        else
        {
            var prog = Tagged(TsdUx.Text(PickingStrings.CheckProgress(v.Summary.CheckedLines, v.Summary.ToCheckLines), bold: true), "tsd-pick-check-progress");
            prog.Margin = new Thickness(16, 4, 16, 4);
            Add(prog);
            var hint = TsdUx.Caption(PickingStrings.CheckHint);
            hint.Margin = new Thickness(16, 0, 16, 0);
            Add(hint);
        }

        // The check-by-other note is read from settings on each render and hidden for final jobs.
        if (PickingScreens.CheckByOther(_ctx.Settings) && !final)
        {
            var note = TsdUx.Caption(PickingStrings.CheckByOtherNote);
            note.Foreground = TsdUx.Argb(Info);
            note.Margin = new Thickness(16, 4, 16, 4);
            Add(note);
        }
        if (!final)
        {
            // Handover is enabled only when no operation is running and the job is in the Picked
            // status; it passes false.
            var handover = TsdUx.Button(PickingStrings.Handover, "tsd-pick-handover", async () => Say(await _c.HandoverAsync(false)),
                ButtonKind.Primary, !st.Busy && v.Status == PickStatus.Picked);
            handover.HorizontalAlignment = HorizontalAlignment.Stretch;   // крупная кнопка — на всю ширину
            var rowPanel = new StackPanel { Margin = new Thickness(16, 8, 16, 8) };
            rowPanel.Children.Add(handover);
            // Skipping the check is offered only to a manager, and only in the Picked status.
            if (v.List.CanManage && v.Status == PickStatus.Picked)
            {
                var skipBtn = TsdUx.Button(PickingStrings.HandoverSkip, "tsd-pick-handover-skip",
                    async () => Say(await _c.HandoverAsync(true)), enabled: !st.Busy);
                skipBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
                skipBtn.Margin = new Thickness(0, 8, 0, 0);
                rowPanel.Children.Add(skipBtn);
            }
            Add(rowPanel);
        }

        foreach (var l in v.List.Lines)
        {
            // Only lines with something covered that are not cancelled are listed for checking.
            if (!v.States.TryGetValue(l.LineId, out var st2) || st2.Covered <= 1e-9 || st2.Cancelled) continue;
            var body = TsdUx.Split(TsdUx.Text(NameOf(l)), Chip(PickingStrings.LineChecked(PickingScreens.FmtQty(st2.Checked), PickingScreens.FmtQty(st2.Covered)),
                st2.CheckedOk ? StatusTone.Success : StatusTone.Info));
            body.Margin = new Thickness(16, 8, 16, 8);
            Add(TsdUx.Group("tsd-pick-check-line-" + l.LineId, body, NameOf(l)));
            Add(TsdUx.Divider());
        }
    }

    private enum Tab
    {
        Route,    // заданные линии и маршрут по ним
        Places,   // места (коробки)
        Check,    // проверка собранного
    }
}
