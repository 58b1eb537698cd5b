/*
 * A WPF screen for counting warehouse cells inside a stocktake session, with two scenes chosen by
 * whether the cell controller holds a session id. Without a session, Render rebuilds a start page
 * that offers stored open sessions to resume, zone chips and scanned cell codes. The union of
 * chosen cells goes to the cell controller's StartAsync. With a session, scans from the hub claim
 * are classified: a cell scan makes that cell current, and a product scan counts into the current
 * cell through the cell controller. The stocktake controller's Changed event recomputes the cell
 * state, then redraws. The count scene is built once, and its panels are cleared and refilled on
 * each redraw; a timer and network events keep the pending queue and the server session fresh
 * while the screen is loaded.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Garvora.Core;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Sync;
using Garvora.Tsd.Cells;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Stocktake;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Cells;

/// <summary>
/// Підрахунок комірок. До відкриття сесії — вибір зон і сканування комірок для
/// старту; у сесії — скан комірки робить її поточною, скан товару рахує його в
/// поточній комірці. Вкладки «Комірка», «Комірки», «Різниці»; внизу — скасування,
/// повторне відкриття, надсилання й проведення.
/// </summary>
public sealed class CellCountScreen : UserControl {
    /// <summary>Контекст оператора.</summary>
    private readonly TsdOperationContext _ctx;

    /// <summary>Сховище <c>cells</c>.</summary>
    private readonly CellsStore _store;

    /// <summary>Серверний бекенд комірок.</summary>
    private readonly ICellsBackend _backend;

    /// <summary>
    /// Контролер стокатейку — єдина правда сесії: рядки, підтвердження, графік.
    /// </summary>
    private readonly StocktakeController _sk;

    /// <summary>
    /// Контролер підрахунку комірок — стежить за <see cref="StocktakeController"/>.
    /// </summary>
    private readonly CellCountController _cc;

    /// <summary>Розпізнавання товару за сканом.</summary>
    private readonly StocktakeScan _scanner;

    /// <summary>Збірка картки екрана (скрол, заголовок, «Назад»).</summary>
    private readonly ScreenScaffold _scaffold;

    /// <summary>
    /// Сцена скролу: сесії або картки підрахунку. Камера лишається в
    /// <see cref="_camera"/> — живий перегляд не чіпається.
    /// </summary>
    private readonly ContentControl _host;

    /// <summary>Статусний рядок сесії.</summary>
    private readonly StackPanel _countTop;

    /// <summary>Відсік вбудованої камери.</summary>
    private readonly Border _camera;

    /// <summary>Поле коду.</summary>
    private readonly TextBox _code;

    /// <summary>Кількість підрахунку.</summary>
    private readonly TextBox _qty;

    /// <summary>Кнопка «Додати» для поля коду.</summary>
    private readonly Button _add;

    /// <summary>Рядок повідомлення.</summary>
    private readonly TextBlock _message;

    /// <summary>Смуга дій сесії й вкладки.</summary>
    private readonly StackPanel _countActions;

    /// <summary>Тіло сцени підрахунку: вміст активної вкладки.</summary>
    private readonly StackPanel _countBody;

    /// <summary>Статичний низ сцени підрахунку: кнопки сесії.</summary>
    private readonly DockPanel _bottom;

    /// <summary>Картка сцени підрахунку.</summary>
    private readonly UIElement _countView;

    /// <summary>Кнопка камери, видима лише в сесії підрахунку.</summary>
    private readonly Button _cameraButton;

    /// <summary>Таймер оновлення черги й сесії.</summary>
    private DispatcherTimer? _timer;

    /// <summary>Претензія на канал сканера.</summary>
    private IDisposable? _claim;
    /// <summary>
    /// Cell layout in use. It starts empty, is replaced on load by the snapshot view and, when
    /// online, by the server layout. Each replacement is handed to the cell controller through
    /// OnLayout and later passed to StartAsync and AttachAsync.
    /// </summary>
    private CellsView _view = new();

    /// <summary>Вибрані зони (пам'ять екрана).</summary>
    private readonly HashSet<string> _pickedZones = new(StringComparer.Ordinal);

    /// <summary>Відскановані комірки на старті.</summary>
    private readonly List<string> _scanned = [];

    /// <summary>Активна вкладка підрахунку (в пам'яті екрана).</summary>
    private Tab _tab = Tab.Cell;

    /// <summary>
    /// Text and error flag of the message line, shared by both scenes through SetMessage; null
    /// hides the line.
    /// </summary>
    private (string Text, bool Error)? _msg;
    /// <summary>
    /// Set while start, submit or post is running; the buttons for those actions render disabled
    /// while it is true.
    /// </summary>
    private bool _busy;

    /// <summary>Код комірки, підтверджений скануванням.</summary>
    private string? _confirmed;

    /// <summary>Останній товар для автодобирання.</summary>
    private StProduct? _lastProduct;

    /// <summary>Лічильник тиків таймера.</summary>
    private int _tick;

    /// <param name="ctx">Живий контекст рантайму.</param>
    public CellCountScreen (TsdOperationContext ctx) {
        // Everything below depends on this context: the store, both backends, both controllers and
        // the scanner are all derived from it.
        _ctx = ctx;
        _store = CellsScreens.StoreFor(ctx);
        _backend = new CellsApiBackend(ctx.Api, ctx.Who.OwnerId);
        // Cells JSON is passed as a delegate, so the controller reads the meta current at the
        // moment it calls it rather than a value fixed here.
        _sk = new StocktakeController(
            ctx.Who,
            ctx.Client,
            ctx.Snapshot,
            ctx.Scope,
            new StocktakeApiBackend(ctx.Api),
            () => ctx.Meta.Invoke()?.CellsJson
        );

        // The cell controller wraps the stocktake controller and the store, so it has to be built
        // after both.
        _cc = new CellCountController(
            ctx.Who,
            ctx.Client,
            _sk,
            _store
        );
        // Products are read through a delegate, so the scanner sees the catalog that LoadCatalog
        // fills later, not an empty snapshot taken at construction.
        _scanner = new StocktakeScan(ctx.Snapshot, ctx.Scope, () => _sk.State.Products);
        IsTabStop = false;

        // ---------- картка ----------
        _host = new ContentControl { IsTabStop = false, Focusable = false };

        // ---------- поле коду, кількість і камера ----------
        _countTop = new StackPanel();
        // Holds the inline camera as its Child; toggling swaps only that child, leaving the rest
        // of the count scene in place.
        _camera = new Border { Margin = new Thickness(16, 0, 16, 0) };
        // Typed codes take the same path as hardware scans: SubmitCode hands them to the hub, and
        // they come back through OnScan.
        _code = new TextBox { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(_code, "tsd-scan-input");
        AutomationProperties.SetName(_code, TsdShellStrings.CodeField);
        _code.ToolTip = TsdShellStrings.ScanHint;
        // Tells the context that text input is active while this field has keyboard focus; the
        // quantity field below reports the same way.
        _code.GotKeyboardFocus += (_, _) =>
            _ctx.SetTextInputActive(true);
        _code.LostKeyboardFocus += (_, _) =>
            _ctx.SetTextInputActive(false);
        // Only Enter submits; other keys fall through to normal text editing.
        _code.KeyDown += (_, e) => {
            if (e.Key != Key.Enter) {
                return;
            }

            // Marking Enter handled stops it from being processed further after the submit.
            e.Handled = true;
            SubmitCode();
        };
        // Defaults to one; TakeQty resets it to "1" after every use, so a typed quantity applies
        // to a single count.
        _qty = new TextBox {
            Width = 88,
            MinHeight = 48,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Text = "1",
        };
        AutomationProperties.SetAutomationId(_qty, "tsd-qty-stepper");
        AutomationProperties.SetName(_qty, TsdShellStrings.Quantity);
        _qty.ToolTip = TsdShellStrings.Quantity;
        _qty.GotKeyboardFocus += (_, _) =>
            _ctx.SetTextInputActive(true);
        _qty.LostKeyboardFocus += (_, _) =>
            _ctx.SetTextInputActive(false);
        // The Add button calls the same SubmitCode as Enter.
        _add = TsdUx.Button(
            TsdShellStrings.Add,
            "tsd-scan-add",
            SubmitCode,
            ButtonKind.Normal,
            true
        );
        _add.Margin = new Thickness(8, 0, 0, 0);
        _message = TsdUx.Text("", "Garvora.Text.Body");
        _message.Margin = new Thickness(16, 0, 16, 4);
        // The toggle creates an inline camera when the slot is empty and removes it when one is
        // present; the button is shown only in the count scene.
        _cameraButton = TsdUx.IconButton("\uE722", TsdShellStrings.Camera, "tsd-camera-toggle",
            () => _camera.Child = _camera.Child == null
                ? LookupUi.InlineCamera(_ctx)
                : null);
        _countActions = new StackPanel();
        _countBody = new StackPanel();
        _bottom = new DockPanel { LastChildFill = false, Margin = new Thickness(12) };
        // Built once, and only after every panel and input it places exists. Render reattaches
        // this same element by reference, so the code field and camera are not recreated on each
        // redraw.
        _countView = BuildCount();

        // The scaffold hosts whichever scene Render puts into _host, and carries the camera button
        // and the close action.
        _scaffold = LookupUi.Scaffold(
            Strings.CellsStrings.CountTitle,
            ctx.Close,
            _host,
            _cameraButton
        );

        Content = _scaffold;

        // All three handlers marshal onto the UI thread through LookupUi.Ui before touching
        // controls.
        _sk.Changed += OnCountChanged;
        _cc.Changed += OnCellsChanged;
        // Store changes need no recompute, only a redraw.
        _store.Changed += () => LookupUi.Ui(this, Render);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>Онлайн? за живим майстром рантайму.</summary>
    private bool Online => _ctx.Online();

    /// <summary>Зміна стану стокатейку: перерахунок комірок і перемальовка.</summary>
    /// <param name="st">Новий стан.</param>
    private void OnCountChanged (StState st) =>
        LookupUi.Ui(this, () => {
            // Recompute runs before Render, so the cell rows and current cell reflect the new
            // stocktake state when drawn.
            _cc.Recompute(st);
            Render();
        });

    /// <summary>Зміна стану комірок: перемальовка.</summary>
    /// <param name="state">Новий стан.</param>
    private void OnCellsChanged (CellCountState state) =>
        LookupUi.Ui(this, Render);

    /// <summary>Скан із каналу — в потік інтерфейсу.</summary>
    /// <param name="e">Подія сканування.</param>
    private void OnScan (ScanEvent e) =>
        LookupUi.Ui(this, () => _ = OnScanAsync(e));

    /// <summary>
    /// Показ екрана: канал сканера, мережа, таймер; далі сховище, каталог,
    /// лейаут зі снапшоту й оновлення з сервера.
    /// </summary>
    private async void OnLoaded (object sender, RoutedEventArgs e) {
        // ??= prevents a second claim if Loaded fires again without Unloaded; OnUnloaded disposes
        // and nulls the claim so the next load claims afresh.
        _claim ??= _ctx.Hub.Claim(OnScan);
        _ctx.Runtime.Network.Changed += OnNetwork;
        // The timer is created once and reused across loads. Tick is subscribed here and
        // unsubscribed on unload, so handlers do not pile up.
        _timer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += OnTick;
        _timer.Start();
        // The store is loaded first, so the start page can match client sessions against stored
        // ones. The catalog and snapshot layout follow, then the first Render.
        await _store.LoadAsync();
        _sk.LoadCatalog();
        _view = await CellsScreens.SnapshotView(_ctx);
        _cc.OnLayout(_view);
        Render();
        // Runs after the first Render, so local data shows without waiting for the network; a
        // server layout then replaces it.
        await RefreshLayoutAsync();
    }

    /// <summary>Зникнення екрана: звільнити канал, відписатися від мережі й таймера.</summary>
    private void OnUnloaded (object sender, RoutedEventArgs e) {
        // Releases the scanner channel, and nulls the field so the ??= in OnLoaded claims again.
        _claim?.Dispose();
        _claim = null;
        _ctx.Runtime.Network.Changed -= OnNetwork;
        // The timer is stopped but kept for reuse on the next load.
        if (_timer != null) {
            _timer.Stop();
            _timer.Tick -= OnTick;
        }
    }

    // ---------- лейаут комірок ----------

    /// <summary>
    /// Комірки з сервера: уставку фіксує контролер, перемальовка — сам.
    /// Не вийшло — лишається локальний.
    /// </summary>
    private async Task RefreshLayoutAsync () {
        // Offline leaves the current layout, whether from the snapshot or an earlier server fetch,
        // untouched.
        if (!Online) {
            return;
        }

        try {
            var r = await _backend.CellsAsync(_ctx.Who.WarehouseId);
            // Only an Ok result replaces the layout; any other result leaves it as it was, with no
            // message.
            if (r is TsdApiResult<JsonObject>.Ok o) {
                // The server layout is stamped with the current Unix time in milliseconds.
                _view = CellsView.FromServer(
                    o.Value,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                );
                _cc.OnLayout(_view);
                Render();
            }
        } catch (Exception) {
            // Немає картки комірок — локальний лейаут лишається.
        }
    }

    /// <summary>Зміна мережі: перемальовка й оновлення лейаута.</summary>
    private void OnNetwork () =>
        LookupUi.Ui(this, async () => {
            // Redraws first, so the offline chip and the online-dependent Post button update
            // before the slower layout fetch.
            Render();
            await RefreshLayoutAsync();
        });

    /// <summary>Тик таймера: черга щоразу, сесія з сервера — кожен восьмий тик.</summary>
    private async void OnTick (object? sender, EventArgs e) {
        // With no session there is nothing to poll, and the tick counter does not advance.
        if (_cc.State.SessionId == null) {
            return;
        }

        try {
            // The pending queue reloads on every tick, so every two seconds while a session is
            // open.
            await _sk.ReloadPendingAsync();
            // With a two-second interval, every eighth tick means a server refresh roughly every
            // sixteen seconds. Tick zero qualifies, so the first tick after a session appears
            // refreshes immediately.
            if (Online && _tick % 8 == 0) {
                await _sk.RefreshAsync();
            }
        } catch (Exception) {
            // Мережа. Таймер спробує ще.
        }

        // Advances even after a caught failure, so a failed refresh waits for the next multiple of
        // eight.
        _tick++;
    }

    /// <summary>Повідомлення зміни.</summary>
    /// <param name="text">Текст рядка.</param>
    /// <param name="error">Чи помилка.</param>
    private void Say (string text, bool error) {
        // The message persists until another Say, a successful start or an outcome replaces it.
        _msg = (text, error);
        Render();
    }

    /// <summary>Код із поля — той самий шлюз, що й сканер.</summary>
    private void SubmitCode () {
        // The field is cleared even when the trimmed text is empty, which then submits nothing.
        var code = _code.Text.Trim();
        _code.Text = "";
        if (code.Length > 0) {
            _ctx.Hub.SubmitManual(code);
        }
    }

    /// <summary>Кількість підрахунку: лише коли ручне введення увімкнене.</summary>
    /// <returns>Кількість; не ввімкнено — 1.</returns>
    private double TakeQty () {
        // Falls back to one when manual quantity is off, the text does not parse, or the value is
        // not positive. A comma is turned into a dot first, so "2,5" and "2.5" both give 2.5,
        // while "0" or "abc" give 1.
        var qty = 1.0;
        if (_ctx.Settings.AllowManualQty
            && double.TryParse(
                _qty.Text.Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed
            )
            && parsed > 0.0) {
            qty = parsed;
        }

        // The field always returns to "1", even when the setting is off or the parse failed.
        _qty.Text = "1";
        return qty;
    }

    /// <summary>Назва товару для рядків і повідомлень.</summary>
    /// <param name="pid">Ідентифікатор.</param>
    /// <returns>Назва з каталогу, снапшоту, інакше ідентифікатор.</returns>
    private string NameOf (string pid) =>
        _sk.State.Products.GetValueOrDefault(pid)?.Name
        ?? _ctx.Snapshot.Product(_ctx.Scope, pid)?.Name
        ?? pid;

    /// <summary>Чи треба сканувати комірку перед підрахунком у ній.</summary>
    private bool RequireScan => CellsScreens.RequireCellScan(_ctx);

    /// <summary>Підрахунок комірками зі сканера каналу.</summary>
    private async Task OnScanAsync (ScanEvent e) {
        // Every branch below works from this one classification of the scan.
        var cls = e.Classify(_ctx.ClassifyOptions);
        // No session yet: only cell scans are accepted, and they build the list of cells to start
        // with.
        if (_cc.State.SessionId == null) {
            // Стартовий екран: скан комірки додає її до переліку.
            if (cls.Kind != ScanKind.Cell) {
                _ctx.Feedback(TsdScanEventClass.Warning);
                Say(CellsStrings.ScanCellLabel, true);
                return;
            }

            // The cell code is preferred, with the raw code used when the classifier gave none.
            var code = cls.CellCode ?? cls.Code;
            // Checks the code against the current layout and this operator's warehouse, taking the
            // warehouse id carried by the scan into account.
            var check = CellLabels.Check(_view, _ctx.Who.WarehouseId, cls.WhId, code);
            switch (check) {
                case CellCheck.Ok:
                    // Уже позначена — список повторів не множить.
                    if (!_scanned.Contains(code)) {
                        // A repeated cell keeps its single entry but still gets OK feedback and
                        // the "added" message.
                        _scanned.Add(code);
                    }

                    _ctx.Feedback(TsdScanEventClass.Ok);
                    Say(CellsStrings.CellAdded(code), false);
                    break;
                case CellCheck.OtherWarehouse:
                    _ctx.Feedback(TsdScanEventClass.CellWrong);
                    Say(CellsStrings.OtherWarehouse, true);
                    break;
                case CellCheck.Unknown unknown:
                    _ctx.Feedback(TsdScanEventClass.CellWrong);
                    Say(CellsStrings.UnknownCell(unknown.Code), true);
                    break;
            }

            return;
        }

        // A closed session rejects every scan, cell scans included.
        if (_sk.State.Closed) {
            _ctx.Feedback(TsdScanEventClass.Warning);
            Say(CellsStrings.SessionClosed, true);
            return;
        }

        if (cls.Kind == ScanKind.Cell) {
            // Скан комірки в сесії робить її поточною.
            var code = cls.CellCode ?? cls.Code;
            // In a session the warehouse is checked only when the scan carries a warehouse id;
            // membership is then checked against the session's scope, not the layout.
            if (cls.WhId is { } wh && wh != _ctx.Who.WarehouseId) {
                _ctx.Feedback(TsdScanEventClass.CellWrong);
                Say(CellsStrings.OtherWarehouse, true);
            } else if (!_cc.InScope(code)) {
                _ctx.Feedback(TsdScanEventClass.CellWrong);
                Say(CellsStrings.NotInScope(code), true);
            } else {
                // Scanning is the only place where _confirmed is set to a code. Tapping a row in
                // the Cells tab sets the current cell without confirming it.
                _cc.SetCurrent(code);
                _confirmed = code;
                // A cell scan always brings the user back to the Cell tab to count in it.
                _tab = Tab.Cell;
                _ctx.Feedback(TsdScanEventClass.Ok);
                Say(CellsStrings.CountingCell(code), false);
            }

            return;
        }

        var cur = _cc.State.Current;
        // A product needs a current cell. When scanning is required, the current cell must also be
        // the confirmed one. After a cell is closed, _confirmed is null, so the next cell must be
        // scanned before anything counts in it.
        if (cur == null || (RequireScan && _confirmed != cur)) {
            _ctx.Feedback(TsdScanEventClass.CellRequired);
            // An empty code is passed when there is no current cell at all.
            Say(CellsStrings.ScanCellFirst(cur ?? ""), true);
            return;
        }

        try {
            // The last counted product is passed along so the scanner can auto-pick from it.
            switch (_scanner.Single(cls, _lastProduct)) {
                // Кількість зі скану, інакше — з поля.
                case StScan.Item item:
                    // A quantity carried in the scan wins. TakeQty is consumed only otherwise, so
                    // the typed quantity survives a scan that brings its own.
                    var qty = item.Qty ?? TakeQty();
                    _lastProduct = item.Product;
                    // A marking code becomes a one-element list; without one an empty array is
                    // sent.
                    await _cc.ScanAsync(
                        item.Product,
                        qty,
                        item.MarkingCode == null
                            ? Array.Empty<string>()
                            : [item.MarkingCode]
                    );
                    // The pending queue is reloaded right after the count, so it includes this
                    // scan without waiting for the timer.
                    await _sk.ReloadPendingAsync();
                    _ctx.Feedback(TsdScanEventClass.Ok);
                    Say(
                        CellsStrings.CountedIn(item.Product.Name, CellsMath.FmtQty(qty), cur),
                        false
                    );
                    break;
                case StScan.Unknown unknown:
                    // Unknown codes are still recorded with a quantity through the stocktake
                    // controller, but with not-found feedback.
                    await _sk.ScanUnknownAsync(unknown.Code, TakeQty());
                    _ctx.Feedback(TsdScanEventClass.NotFound);
                    Say(TsdShellStrings.UnknownCode(unknown.Code), true);
                    break;
                // Ambiguous codes record nothing; the candidate names are listed, joined with
                // commas.
                case StScan.Ambiguous amb:
                    _ctx.Feedback(TsdScanEventClass.Warning);
                    Say(TsdShellStrings.SeveralProducts(string.Join(", ", amb.Names)), true);
                    break;
                case StScan.SsccNeedsProduct or StScan.Label:
                    _ctx.Feedback(TsdScanEventClass.Warning);
                    Say(TsdShellStrings.NotProductCode, true);
                    break;
                default:
                    _ctx.Feedback(TsdScanEventClass.Warning);
                    Say(TsdShellStrings.BadScan, true);
                    break;
            }
        } catch (JournalWriteException ex) {
            _ctx.Feedback(TsdScanEventClass.Warning);
            Say(ex.Message, true);
        }
    }

    // ---------- екрани підрахунку ----------

    /// <summary>Перемальовка: старт або картка підрахунку.</summary>
    private void Render () {
        // Камера — лише в картці підрахунку.
        if (_cc.State.SessionId == null) {
            // The start scene is rebuilt from scratch on every redraw, so chips and buttons always
            // reflect the current picks and the _busy flag.
            _cameraButton.Visibility = Visibility.Collapsed;
            _host.Content = BuildStart();
            return;
        }

        _cameraButton.Visibility = Visibility.Visible;
        // The count scene is reattached only when something else is hosted, so a normal redraw
        // keeps the same element tree.
        if (!ReferenceEquals(_host.Content, _countView)) {
            _host.Content = _countView;
        }

        RenderCount();
    }

    /// <summary>Чип статусу.</summary>
    /// <param name="text">Текст.</param>
    /// <param name="tone">Градація.</param>
    /// <param name="testId">Стабільний ідентифікатор.</param>
    /// <returns>Дочірній елемент.</returns>
    private static UIElement Chip (string text, StatusTone tone, string? testId = null) {
        // Automation id and name are set only when a test id is given; plain status chips get
        // neither.
        var c = new StatusChip {
            Label = text,
            Tone = tone,
            Margin = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        if (testId != null) {
            AutomationProperties.SetAutomationId(c, testId);
            AutomationProperties.SetName(c, text);
        }

        return c;
    }

    /// <summary>Приглушена підказка.</summary>
    /// <param name="text">Текст.</param>
    /// <param name="testId">Стабільний ідентифікатор.</param>
    /// <returns>Рядок.</returns>
    private static TextBlock Hint (string text, string testId) {
        var t = TsdUx.Muted(text);
        t.Margin = new Thickness(16, 8, 16, 8);
        AutomationProperties.SetAutomationId(t, testId);
        AutomationProperties.SetName(t, text);
        return t;
    }

    /// <summary>Заголовок розділу.</summary>
    /// <param name="text">Текст.</param>
    /// <returns>Рядок.</returns>
    private static TextBlock Section (string text) {
        var t = TsdUx.Section(text);
        t.Margin = new Thickness(16, 10, 16, 2);
        return t;
    }

    /// <summary>Показ поточного повідомлення в рядку.</summary>
    /// <param name="t">Рядок.</param>
    private void SetMessage (TextBlock t) {
        // The automation id is set on every call, since both the start scene's fresh message block
        // and the shared _message pass through here.
        t.Visibility = _msg == null ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetAutomationId(t, "tsd-cells-count-message");
        if (_msg == null) {
            return;
        }

        t.Text = _msg.Value.Text;
        // Errors are drawn red. Otherwise ClearValue drops any earlier red, because the same
        // _message block is reused across redraws.
        if (_msg.Value.Error) {
            t.Foreground = TsdUx.Argb(0xFFDC2626, 1.0);
        } else {
            t.ClearValue(TextBlock.ForegroundProperty);
        }

        AutomationProperties.SetName(t, _msg.Value.Text);
    }

    /// <summary>Старт: продовження відкритих сесій + нова сесія.</summary>
    /// <returns>Розмітка.</returns>
    private UIElement BuildStart () {
        var stack = new StackPanel();
        // Open sessions are the client's stocktake sessions that are also present in the cells
        // store and still Open or Submitted. A stocktake missing from the store is not offered
        // here.
        var mine = _store.Sessions;
        var open = _ctx.Client
            .Sessions(_ctx.Who)
            .Where(s => s.Kind == TsdOperationKinds.Wire(TsdOperationKind.Stocktake)
                && mine.ContainsKey(s.Id)
                && s.StatusValue is TsdSessionStatus.Open or TsdSessionStatus.Submitted)
            .ToList();
        if (open.Count > 0) {
            stack.Children.Add(Section(CellsStrings.ContinueCount));
            foreach (var s in open) {
                var id = s.Id;
                var row = new StackPanel();
                row.Children.Add(
                    TsdUx.Text(
                        DateTimeOffset.FromUnixTimeMilliseconds(s.CreatedAtMs)
                            .LocalDateTime.ToString("g", CultureInfo.CurrentCulture),
                        "Garvora.Text.Body"
                    )
                );
                row.Children.Add(
                    TsdUx.Caption(
                        CellsStrings.CellsInScope(mine.GetValueOrDefault(id)?.ScopeList.Count ?? 0)
                            + " · "
                            + StatusText(s.StatusValue)
                    )
                );
                var go = TsdUx.Button(
                    CellsStrings.ContinueButton,
                    null,
                    async () => await AttachAsync(id),
                    ButtonKind.Normal,
                    true
                );
                var grp = TsdUx.Split(row, go);
                grp.Margin = new Thickness(16, 6, 16, 6);
                stack.Children.Add(TsdUx.Group("tsd-cells-count-open-" + id, grp));
            }

            stack.Children.Add(TsdUx.Divider());
        }

        stack.Children.Add(Section(CellsStrings.NewCount));
        // An empty layout shows a hint; the zone list below is then also empty.
        if (_view.IsEmpty) {
            stack.Children.Add(Hint(CellsStrings.NoLayout, "tsd-cells-count-no-layout"));
        }

        // Zones appear in route order, each once, at its first appearance.
        var route = _view.Route();
        var zones = route.Select(c => c.Zone)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var picks = new WrapPanel { Margin = new Thickness(16, 0, 16, 0) };
        foreach (var zone in zones) {
            var n = _view.Zones.GetValueOrDefault(zone);
            // The zone's name is appended only when one exists and differs from the zone code
            // itself.
            var name = n != null && n != zone
                ? zone + " · " + n
                : zone;
            picks.Children.Add(
                TsdUx.Chip(
                    name,
                    _pickedZones.Contains(zone),
                    "tsd-cells-count-zone-" + zone,
                    () => {
                        // Toggle: Remove returns false when the zone was not picked, and then it
                        // is added.
                        if (!_pickedZones.Remove(zone)) {
                            _pickedZones.Add(zone);
                        }

                        Render();
                    }
                )
            );
        }

        stack.Children.Add(picks);
        stack.Children.Add(Hint(CellsStrings.PickZonesOrScan, "tsd-cells-count-hint"));
        if (_scanned.Count > 0) {
            var clear = LookupUi.TextButton(
                Strings.CellsStrings.Clear,
                null,
                () => {
                    _scanned.Clear();
                    Render();
                }
            );
            var row = TsdUx.Split(
                TsdUx.Caption(
                    CellsStrings.ScannedCells(string.Join(", ", _scanned))
                ),
                clear
            );
            row.Margin = new Thickness(16, 0, 16, 0);
            stack.Children.Add(row);
        }

        var msg = TsdUx.Text("", "Garvora.Text.Body");
        msg.Margin = new Thickness(16, 0, 16, 0);
        SetMessage(msg);
        stack.Children.Add(msg);
        // Blind mode defaults to on; the value read here is both shown and passed to StartAsync.
        var blind = _ctx.Settings.Bool("stocktake.blind", true);
        var mode = TsdUx.Caption(
            blind
                ? CellsStrings.BlindOn
                : CellsStrings.BlindOff
        );
        mode.Margin = new Thickness(16, 6, 16, 6);
        stack.Children.Add(mode);

        // Cells of the picked zones in route order come first, then the scanned codes, with
        // duplicates dropped. With zone A picked over route A-01, A-02 and scans B-05, A-02, the
        // list is A-01, A-02, B-05.
        var chosen = route.Where(c => _pickedZones.Contains(c.Zone))
            .Select(c => c.Code)
            .Concat(_scanned)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Enabled only when not busy, at least one cell is chosen and the catalog has loaded; the
        // list captured is the one computed in this render.
        var begin = TsdUx.Button(
            CellsStrings.StartCount(chosen.Count),
            "tsd-cells-count-start-button",
            async () => {
                // Setting _busy and redrawing before the await disables the start button while the
                // session opens; finally always re-enables it.
                _busy = true;
                Render();
                try {
                    await _cc.StartAsync(chosen, _view, blind);
                    // A successful start clears any earlier message; a journal failure replaces it
                    // with the error.
                    _msg = null;
                } catch (JournalWriteException ex) {
                    _msg = (ex.Message, true);
                } finally {
                    _busy = false;
                    Render();
                }
            },
            ButtonKind.Primary,
            !_busy && chosen.Count > 0 && _sk.State.CatalogLoaded
        );
        begin.HorizontalAlignment = HorizontalAlignment.Stretch;
        begin.Margin = new Thickness(16);
        stack.Children.Add(begin);

        return TsdUx.Group(
            "tsd-cells-count-start",
            LookupUi.Scroll(stack)
        );
    }

    /// <summary>Відновлення відкритої сесії.</summary>
    /// <param name="id">Ідентифікатор.</param>
    /// <returns>Задача завершення.</returns>
    private async Task AttachAsync (string id) {
        // Only journal write and invalid-operation failures are shown as a message; they leave the
        // start page as it is.
        try {
            await _cc.AttachAsync(id, _view);
        } catch (Exception ex)
            when (ex is JournalWriteException or InvalidOperationException) {
            // Не відкрилась — показуємо причину.
            Say(ex.Message, true);
        }
    }

    /// <summary>Текст статусу сесії.</summary>
    /// <param name="s">Статус.</param>
    /// <returns>Текст.</returns>
    private static string StatusText (TsdSessionStatus s) =>
        s switch {
            TsdSessionStatus.Open => TsdShellStrings.StatusOpen,
            TsdSessionStatus.Submitted => TsdShellStrings.StatusSubmitted,
            TsdSessionStatus.Posted => TsdShellStrings.StatusPosted,
            _ => TsdShellStrings.StatusCancelled,
        };

    /// <summary>Сесія підрахунку: статус, поле коду, дії, вкладки й низ.</summary>
    /// <returns>Розмітка.</returns>
    private UIElement BuildCount () {
        // Code field on the left, with quantity and Add grouped to its right.
        var codeRow = TsdUx.Split(_code, TsdUx.Row(_qty, _add));
        var codeBlock = new StackPanel { Margin = new Thickness(16, 6, 16, 6) };
        codeBlock.Children.Add(TsdUx.Caption(TsdShellStrings.CodeField));
        codeBlock.Children.Add(codeRow);

        // Зверху — статус, камера, поле коду, повідомлення й дії; знизу — кнопки сесії.
        var header = new StackPanel();
        header.Children.Add(_countTop);
        header.Children.Add(_camera);
        header.Children.Add(codeBlock);
        header.Children.Add(_message);
        header.Children.Add(_countActions);
        // LastChildFill lets the last child added, the scrolling body, fill the space between
        // header and bottom. That makes the order of the Add calls below significant.
        var content = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_bottom, Dock.Bottom);
        content.Children.Add(header);
        content.Children.Add(_bottom);
        content.Children.Add(LookupUi.Scroll(_countBody));
        return TsdUx.Group("tsd-cells-count", content);
    }

    /// <summary>Перемальовка картки підрахунку.</summary>
    private void RenderCount () {
        // Session and cell state are read once here, and each redraw works from these values.
        var st = _sk.State;
        var cst = _cc.State;
        var status = st.Status;
        var closed = st.Closed;
        var cur = cst.Current;
        var curRow = cst.Row(cur);
        var showExpected = st.DiscrepanciesVisible;
        // Counting is allowed when a cell is current and, if scanning is required, that cell was
        // confirmed by a scan.
        var canCount = cur != null && (!RequireScan || _confirmed == cur);
        // Сесію проведено — старе «потрібна мережа» замінюється на «проведено».
        if (status == TsdSessionStatus.Posted && _msg?.Text == TsdShellStrings.PostNeedsNetwork) {
            // The comparison is by message text, so only that exact "needs network" message is
            // swapped once the session reaches Posted.
            _msg = (CellsStrings.CountPosted, false);
        }

        // Чипи статусу: офлайн, помилка сервера, надіслано, проведено.
        _countTop.Children.Clear();
        // Chips are rebuilt on each redraw from scratch, since _countTop is cleared first.
        var chips = new StackPanel {
            Margin = new Thickness(16, 2, 16, 0),
        };
        if (!Online) {
            chips.Children.Add(Chip(TsdShellStrings.Offline, StatusTone.Warning));
        }

        if (st.ServerError is { } serverError) {
            chips.Children.Add(
                Chip(
                    TsdShellStrings.SessionErrorText(serverError),
                    StatusTone.Danger
                )
            );
        }

        if (status == TsdSessionStatus.Submitted) {
            // A submitted session's chip text depends on whether this operator may post it.
            chips.Children.Add(
                Chip(
                    st.CanPost
                        ? TsdShellStrings.SubmittedNote
                        : CellsStrings.SubmittedForPost,
                    StatusTone.Neutral
                )
            );
        }

        if (status == TsdSessionStatus.Posted) {
            chips.Children.Add(
                Chip(CellsStrings.CountPosted, StatusTone.Success, "tsd-cells-count-posted")
            );
        }

        _countTop.Children.Add(chips);
        // Поточна комірка й прогрес.
        var cellBlock = new StackPanel();
        var gotRow = TsdUx.Text(
            cur != null ? CellsStrings.CellTitle(cur) : CellsStrings.NoCell,
            "Garvora.Text.Title",
            bold: true
        );
        AutomationProperties.SetAutomationId(gotRow, "tsd-cells-count-current");
        AutomationProperties.SetName(gotRow, gotRow.Text);

        cellBlock.Children.Add(gotRow);
        // Progress shows done rows against all rows in the session.
        var progress = TsdUx.Caption(CellsStrings.CellsProgress(cst.DoneCount, cst.Rows.Count));
        AutomationProperties.SetAutomationId(progress, "tsd-cells-count-progress");
        AutomationProperties.SetName(progress, progress.Text);

        cellBlock.Children.Add(progress);
        // A warning chip is added while the current cell still needs a confirming scan in an open,
        // unclosed session.
        FrameworkElement head = cur != null && RequireScan && _confirmed != cur && !closed
            ? TsdUx.Split(cellBlock, Chip(CellsStrings.ScanLabel, StatusTone.Warning))
            : cellBlock;

        head.Margin = new Thickness(16, 6, 16, 6);
        _countTop.Children.Add(head);
        // Closing the session disables all input. The quantity field is also hidden unless manual
        // quantity is on, matching TakeQty ignoring it then.
        _code.IsEnabled = !closed;
        _add.IsEnabled = !closed;
        _qty.IsEnabled = !closed;
        _qty.Visibility = _ctx.Settings.AllowManualQty
            ? Visibility.Visible
            : Visibility.Collapsed;
        SetMessage(_message);

        // Дії сесії й вкладки.
        _countActions.Children.Clear();
        // Close-cell and undo actions exist only while the session is Open and not closed.
        if (!closed && status == TsdSessionStatus.Open) {
            var count = TsdUx.Button(
                CellsStrings.CellCounted,
                "tsd-cells-count-close",
                () => ConfirmCloseAsync(),
                ButtonKind.Primary,
                canCount && curRow?.Done != true
            );

            var undo = LookupUi.TextButton(
                TsdShellStrings.UndoLast,
                "tsd-cells-count-undo",
                async () => {
                    // UndoAsync returning false means nothing was undone; that is reported as
                    // information, not an error.
                    if (!await _cc.UndoAsync()) {
                        Say(CellsStrings.NothingToUndo, false);
                    }
                }
            );
            var split = TsdUx.Split(count, undo);
            split.Margin = new Thickness(12, 0, 12, 0);
            _countActions.Children.Add(split);
        }

        // Discrepant rows are computed even in blind mode, but the Diff tab badge then shows zero,
        // so the count reveals nothing.
        var discrepantRows =
            cst.Rows.Where(r => r.Discrepancies.Count > 0).ToList();
        var tabs = TsdUx.Wrap(
            TsdUx.Chip(
                CellsStrings.TabCell,
                _tab == Tab.Cell,
                "tsd-cells-count-tab-cell",
                () => SetTab(Tab.Cell)
            ),
            TsdUx.Chip(
                CellsStrings.TabCells,
                _tab == Tab.Cells,
                "tsd-cells-count-tab-cells",
                () => SetTab(Tab.Cells)
            ),
            TsdUx.Chip(
                CellsStrings.TabDiff(
                    showExpected
                        ? discrepantRows.Sum(r => r.Discrepancies.Count)
                        : 0
                ),
                _tab == Tab.Diff,
                "tsd-cells-count-tab-diff",
                () => SetTab(Tab.Diff)
            )
        );
        tabs.Margin = new Thickness(12, 6, 12, 0);
        _countActions.Children.Add(tabs);
        _countBody.Children.Clear();

        // Diff falls under default, so any tab value other than Cell or Cells renders differences.
        switch (_tab) {
            case Tab.Cell:
                RenderCellTab(curRow, showExpected, closed, status);
                break;
            case Tab.Cells:
                RenderCellsTab(cst, cur, showExpected, closed);
                break;
            default:
                RenderDiffTab(cst, discrepantRows, showExpected);
                break;
        }

        // Статичний низ: скасування, повторне відкриття, надсилання або проведення.
        _bottom.Children.Clear();
        // Cancel docks left only for an Open session the operator may cancel.
        if (status == TsdSessionStatus.Open && st.CanCancel) {
            var cancel = TsdUx.Button(
                TsdShellStrings.CancelSession,
                "tsd-session-cancel",
                () => ConfirmCancelAsync(),
                ButtonKind.Normal,
                true
            );
            DockPanel.SetDock(cancel, Dock.Left);
            _bottom.Children.Add(cancel);
        }

        // Reopen docks left only for a Submitted session the operator may reopen.
        if (status == TsdSessionStatus.Submitted && st.CanReopen) {
            var reopen = TsdUx.Button(
                CellsStrings.Reopen,
                "tsd-session-reopen",
                () => _sk.ReopenAsync(),
                ButtonKind.Normal,
                true
            );
            DockPanel.SetDock(reopen, Dock.Left);
            _bottom.Children.Add(reopen);
        }

        // Submit while Open, enabled once at least one cell is done; Post while Submitted and
        // permitted, enabled only online; otherwise no primary action.
        Button? cta = status switch {
            TsdSessionStatus.Open => TsdUx.Button(
                TsdShellStrings.Submit,
                "tsd-cells-count-submit",
                () => SubmitAsync(),
                ButtonKind.Primary,
                !_busy && cst.DoneCount > 0
            ),
            TsdSessionStatus.Submitted when st.CanPost => TsdUx.Button(
                TsdShellStrings.Post,
                "tsd-cells-count-post",
                () => PostAsync(),
                ButtonKind.Primary,
                !_busy && Online
            ),
            _ => null
        };
        if (cta != null) {
            DockPanel.SetDock(cta, Dock.Right);
            _bottom.Children.Add(cta);
        }
    }

    /// <summary>Зміна вкладки підрахунку.</summary>
    /// <param name="t">Вкладка.</param>
    private void SetTab (Tab t) {
        // Only the in-memory tab changes; Render rebuilds the body for it.
        _tab = t;
        Render();
    }

    /// <summary>Вкладка «Комірка».</summary>
    /// <param name="r">Поточна комірка.</param>
    /// <param name="showExpected">Чи показувати очікуване.</param>
    /// <param name="closed">Сесія закрита.</param>
    /// <param name="status">Статус сесії.</param>
    private void RenderCellTab (
        CellCountRow? r,
        bool showExpected,
        bool closed,
        TsdSessionStatus status
    ) {
        // With no current row, the Cell tab shows only a hint.
        if (r == null) {
            _countBody.Children.Add(
                Hint(CellsStrings.NoCell,
                    "tsd-cells-count-none"
                )
            );
            return;
        }

        // Lists counted products plus, when expected is visible, expected ones, sorted by display
        // name in the current culture. In blind mode only counted products appear.
        var names = r.Counted.Keys.Concat(showExpected ? r.Expected.Keys : [])
            .Distinct(StringComparer.Ordinal)
            .OrderBy(NameOf, StringComparer.CurrentCulture)
            .ToList();
        if (names.Count == 0) {
            _countBody.Children.Add(
                Hint(CellsStrings.CellNothingYet, "tsd-cells-count-empty")
            );
        }

        foreach (var pid in names) {
            // Null distinguishes "not counted" from a counted zero; both display as 0.
            double? counted = r.Counted.TryGetValue(pid, out var q)
                ? q
                : null;
            // A product that was counted but not expected gets an expected value of zero.
            var exp = r.Expected.GetValueOrDefault(pid);
            var value = TsdUx.Text(
                showExpected
                    ? CellsStrings.CountedOfExpected(
                        CellsMath.FmtQty(counted ?? 0.0),
                        CellsMath.FmtQty(exp)
                    )
                    : CellsMath.FmtQty(counted ?? 0.0),
                "Garvora.Text.Body",
                bold: true
            );
            // Colour is applied only once a product is counted or the cell is done: green when
            // counted matches expected within 1e-9, amber otherwise. Counted 3 against expected 5
            // is amber, as is an uncounted expected product in a done cell, shown as 0 of 5.
            if (showExpected && (counted != null || r.Done)) {
                value.Foreground = TsdUx.Argb(
                    Math.Abs((counted ?? 0.0) - exp) <= 1e-9
                        ? 0xFF16A34A
                        : 0xFFD97706,
                    1.0
                );
            }

            value.Margin = new Thickness(8, 0, 0, 0);
            var split = TsdUx.Split(
                TsdUx.Text(NameOf(pid), "Garvora.Text.Body"),
                value
            );
            split.Margin = new Thickness(16, 8, 16, 8);
            _countBody.Children.Add(TsdUx.Group("tsd-cells-count-item-" + pid, split, NameOf(pid)));
        }

        // Закрита комірка відкривається для повторного підрахунку.
        if (r.Done && !closed && status == TsdSessionStatus.Open) {
            // The code is captured so the button reopens this cell even if the current cell
            // changes later.
            var code = r.Code;
            // A recount is offered only for a done cell in an Open, unclosed session.
            var undo = LookupUi.TextButton(CellsStrings.RecountCell, null, () => _cc.ReopenCellAsync(code));
            undo.HorizontalAlignment = HorizontalAlignment.Left;
            undo.Margin = new Thickness(8, 0, 8, 0);
            _countBody.Children.Add(undo);
        }
    }

    /// <summary>Вкладка «Комірки».</summary>
    /// <param name="cst">Стан комірок.</param>
    /// <param name="cur">Поточна комірка.</param>
    /// <param name="showExpected">Чи показувати очікуване.</param>
    /// <param name="closed">Сесія закрита.</param>
    private void RenderCellsTab (
        CellCountState cst,
        string? cur,
        bool showExpected,
        bool closed
    ) {
        foreach (var row in cst.Rows) {
            // The order of checks matters. A done cell reads as plain done in blind mode or when
            // it matches, done with a difference count otherwise, then started, then not started.
            var tag = TsdUx.Caption(
                row.Done && (!showExpected || row.Matches)
                    ? CellsStrings.StateDone
                    : row.Done
                        ? CellsStrings.StateDiff(row.Discrepancies.Count)
                        : row.Started
                            ? CellsStrings.StateStarted
                            : CellsStrings.StateNotStarted
            );
            if (row.Done) {
                // Done rows are amber only when they have discrepancies and expected is visible;
                // all other done rows are green.
                tag.Foreground = TsdUx.Argb(
                    row.Discrepancies.Count > 0 & showExpected
                        ? 0xFFD97706
                        : 0xFF16A34A,
                    1.0
                );
            }

            // The current cell's code is drawn bold.
            var split = TsdUx.Split(
                TsdUx.Text(row.Code, "Garvora.Text.Body", bold: row.Code == cur),
                tag
            );
            var idTag = "tsd-cells-count-cell-" + row.Code;
            // Rows are tappable only when scanning is not required and the session is open.
            // Otherwise they are static, and only a scan can change the current cell.
            if (!RequireScan && !closed) {
                var code = row.Code;
                var card = TsdUx.CardButton(
                    split,
                    idTag,
                    row.Code,
                    () => {
                        // Tapping sets the current cell without touching _confirmed; that is
                        // acceptable here, since this path exists only when scanning is not
                        // required.
                        _cc.SetCurrent(code);
                        _tab = Tab.Cell;
                        Render();
                    }
                );
                card.Margin = new Thickness(12, 2, 12, 2);
                _countBody.Children.Add(card);
            } else {
                split.Margin = new Thickness(16, 8, 16, 8);
                _countBody.Children.Add(TsdUx.Group(idTag, split, row.Code));
            }
        }
    }

    /// <summary>Вкладка «Різниці».</summary>
    /// <param name="cst">Стан комірок.</param>
    /// <param name="diffRows">Рядки з різницями.</param>
    /// <param name="showExpected">Чи показувати очікуване.</param>
    private void RenderDiffTab (
        CellCountState cst,
        IReadOnlyList<CellCountRow> diffRows,
        bool showExpected
    ) {
        // In blind mode differences are hidden behind a hint.
        if (!showExpected) {
            _countBody.Children.Add(
                Hint(CellsStrings.DiffHidden, "tsd-cells-count-diff-hidden")
            );
            return;
        }

        // With no differences, the hint depends on whether any cell is done yet.
        if (diffRows.Count == 0) {
            _countBody.Children.Add(
                Hint(
                    cst.DoneCount > 0
                        ? CellsStrings.NoDiffs
                        : CellsStrings.NoCellsDone,
                    "tsd-cells-count-no-diff"
                )
            );
            return;
        }

        foreach (var diff in diffRows) {
            _countBody.Children.Add(Section(diff.Code));
            foreach (var (pid, exp, got) in diff.Discrepancies) {
                // The delta is counted minus expected. Counted 3 against expected 5 gives -2 in
                // red; counted 7 against 5 gives a "+" prefix and 2 in amber.
                var delta = got - exp;
                var value = TsdUx.Text(
                    CellsStrings.CountedOfExpected(CellsMath.FmtQty(got), CellsMath.FmtQty(exp)) + " (" + (delta > 0 ? "+" : "") + CellsMath.FmtQty(delta) + ")",
                    "Garvora.Text.Body",
                    TsdUx.Argb(delta < 0 ? 0xFFDC2626 : 0xFFD97706, 1.0),
                    false,
                    false
                );
                value.Margin = new Thickness(8, 0, 0, 0);
                var split = TsdUx.Split(
                    TsdUx.Text(NameOf(pid), "Garvora.Text.Body"),
                    value
                );
                split.Margin = new Thickness(16, 6, 16, 6);
                _countBody.Children.Add(TsdUx.Group("tsd-cells-count-diff-" + diff.Code + "-" + pid, split, NameOf(pid)));
            }
        }
    }

    /// <summary>Підтвердження закриття комірки і перехід до наступної.</summary>
    /// <returns>Задача завершення.</returns>
    private async Task ConfirmCloseAsync () {
        // Without a current row there is nothing to close.
        var cst = _cc.State;
        var row = cst.Row(cst.Current);
        if (row == null) {
            return;
        }

        // Missing counts the expected products that have no count entry: expected a, b, c with
        // only a counted gives 2. It is mentioned only when discrepancies are visible, so blind
        // mode does not leak it.
        var missing = row.Expected.Keys
            .Count(k => !row.Counted.ContainsKey(k));
        var text = missing > 0 && _sk.State.DiscrepanciesVisible
            ? CellsStrings.CloseWithMissing(missing)
            : CellsStrings.CloseConfirm(row.Code);
        var dialog = new GarvoraDialog {
            Title = CellsStrings.CellCounted,
            Content = TsdUx.Text(text, "Garvora.Text.Body"),
            PrimaryText = TsdShellStrings.Yes,
            SecondaryText = TsdShellStrings.No,
        };
        AutomationProperties.SetAutomationId(dialog, "tsd-cells-count-close-confirm");
        // If the dialog is declined, the cell stays open and nothing changes.
        if (!await GarvoraDialogs.ShowAsync(this, dialog)) {
            return;
        }

        try {
            // CloseCellAsync yields the next cell's code, or null when all are done. _confirmed is
            // cleared, so the next cell must be scanned when scanning is required.
            var next = await _cc.CloseCellAsync();
            _confirmed = null;
            _ctx.Feedback(TsdScanEventClass.Ok);
            Say(next != null ? CellsStrings.NextCell(next) : CellsStrings.AllCellsDone, false);
        } catch (JournalWriteException ex) {
            Say(ex.Message, true);
        }
    }

    /// <summary>Скасування сесії після незворотного підтвердження; екран закривається.</summary>
    /// <returns>Задача завершення.</returns>
    private async Task ConfirmCancelAsync () {
        // The irreversible confirmation guards the cancel; declining leaves the session as it is.
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(
                this,
                TsdShellStrings.CancelSession,
                TsdShellStrings.CancelConfirm,
                TsdShellStrings.Yes
            )) {
            return;
        }

        await _sk.CancelAsync();
        // The screen closes only after CancelAsync has completed.
        _ctx.Close();
    }

    /// <summary>Надіслати сесію підрахунку.</summary>
    /// <returns>Задача завершення.</returns>
    private async Task SubmitAsync () {
        // Same busy pattern as start: disable, await, and in finally re-enable and redraw, which
        // also shows any error written to _msg.
        _busy = true;
        Render();
        try {
            await _cc.SubmitAsync();
        } catch (JournalWriteException ex) {
            _msg = (ex.Message, true);
        } finally {
            _busy = false;
            Render();
        }
    }

    /// <summary>
    /// Проведення надісланої сесії: оновлення, проведення, повідомлення за результатом
    /// і повторне оновлення.
    /// </summary>
    /// <returns>Задача завершення.</returns>
    private async Task PostAsync () {
        // Nothing to post without a session id.
        var sid = _cc.State.SessionId;
        if (sid == null) {
            return;
        }

        _busy = true;
        Render();
        try {
            // The refresh runs before reading the client's session, so posting uses its latest
            // copy.
            await _sk.RefreshAsync();
            var raw = _ctx.Client.Session(_ctx.Who, sid);
            // If the client has no such session, the method returns without a message; finally
            // still clears busy and redraws.
            if (raw == null) {
                return;
            }

            AwaitOutcome? outcome;
            try {
                outcome = await _ctx.PostAsync(raw, true);
            } catch (Exception) {
                // Результат невідомий — повідомимо як невдачу.
                outcome = null;
            }

            // Applied reports posted. Rejected reports failure with its code. Pending reports that
            // network is needed, and RenderCount swaps that for "posted" once the status becomes
            // Posted. A null or other outcome reports failure with its text or "?".
            _msg = outcome switch {
                AwaitOutcome.Applied => (CellsStrings.CountPosted, false),
                AwaitOutcome.Rejected rejected => (TsdShellStrings.PostFailed(rejected.Code), true),
                AwaitOutcome.Pending => (TsdShellStrings.PostNeedsNetwork, true),
                _ => (TsdShellStrings.PostFailed(outcome?.ToString() ?? "?"), true),
            };
            // A second refresh picks up the status change that the post produced, so the redraw in
            // finally shows it.
            await _sk.RefreshAsync();
        } finally {
            _busy = false;
            Render();
        }
    }

    /// <summary>Вкладки сесії підрахунку.</summary>
    private enum Tab
    {
        /// <summary>Поточна комірка.</summary>
        Cell,

        /// <summary>Список комірок.</summary>
        Cells,

        /// <summary>Різниці.</summary>
        Diff,
    }
}
