/*
 * Runs the cutting screen, where the user picks one input product, adds output products with a
 * quantity and an optional cost share each, and posts the document. CuttingController owns the
 * draft and raises Changed, and every change re-runs Render through LookupUi.Ui. Render rebuilds
 * most panels each time but keeps output rows alive while the list of output product ids stays the
 * same. Scans come from a hub claim held between Loaded and Unloaded and go to OnScan; typed text
 * goes through SubmitCode or the name search. Both paths end in Take, where _pickInput decides
 * whether the product becomes the input or a new output.
 */
namespace Garvora.Tsd.UI.Cutting;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.Scan;
using Garvora.Tsd.Cutting;
using Garvora.Tsd.Moves;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Stocktake;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;

/// <summary>Карточка раскроя (ТСД-19): вход → выходы → отходы → «провести». Ошибки сервера — на русском; офлайн проводка недоступна.</summary>
public sealed class CuttingScreen : UserControl
{
    private readonly TsdOperationContext _ctx;
    private readonly CuttingController _c;
    private readonly StackPanel _top;
    private readonly StackPanel _offline;
    private readonly Border _inputHost;
    private readonly StackPanel _inputQtyCol;
    private readonly TextBlock _inputQtyCaption;
    private readonly StackPanel _tplHost;
    private readonly StackPanel _msgHost;
    private readonly StackPanel _list;
    /// <summary>
    /// Row views keyed by output product id, plus the id sequence they were built for; RenderRows
    /// compares that sequence to decide between rebuilding the rows and updating them in place.
    /// </summary>
    private readonly Dictionary<string, OutputRowView> _rowViews = new(StringComparer.Ordinal);
    private string _rowKey = "";
    private readonly StackPanel _search;
    private readonly StackPanel _rows;
    private readonly StackPanel _totals;
    private readonly StackPanel _footer;
    private readonly TextBlock _scanCaption;
    private readonly TextBox _code, _qty, _inputQty, _note;
    private readonly Border _camera;
    /// <summary>
    /// Scan hub claim, held only while the control is loaded.
    /// </summary>
    private IDisposable? _claim;
    // Скан идёт во вход, пока его не указали — далее в «выход».
    private bool _pickInput = true;

    /// <summary>
    /// ARGB colours: red for errors and warnings, green for success messages.
    /// </summary>
    private const uint Danger = 0xFFDC2626, Success = 0xFF16A34A;

    /// <summary>
    /// Default wiring posts through the API backend for the current user's warehouse.
    /// </summary>
    public CuttingScreen(TsdOperationContext ctx) : this(ctx, new CuttingApiBackend(ctx.Api, ctx.Who.WarehouseId)) { }

    public CuttingScreen(TsdOperationContext ctx, ICuttingBackend backend)
    {
        _ctx = ctx;
        // The controller receives ctx.Online as a delegate, so it reads the network state each
        // time it asks rather than once.
        _c = new CuttingController(backend, ctx.Online);
        // Any draft, template, message or posting change re-renders the whole screen.
        _c.Changed += () => LookupUi.Ui(this, Render);
        IsTabStop = false;
        AutomationProperties.SetAutomationId(this, "tsd-cut");

        _top = new() { Margin = new(16, 8, 16, 0) };
        _offline = new();
        _inputHost = new();
        _inputQtyCol = new() { Margin = new(0, 6, 0, 0) };
        _inputQtyCaption = TsdUx.Caption("");
        _tplHost = new();
        _msgHost = new();
        _list = new();
        _search = new();
        _rows = new() { Margin = new(16, 0, 16, 0) };
        _totals = new() { Margin = new(16, 4, 16, 0) };
        _footer = new() { Orientation = Orientation.Horizontal, Margin = new(12) };

        _scanCaption = TsdUx.Caption("");
        _code = new() { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
        _qty = new() { Text = "1", Width = 110, MinHeight = 48, MaxLength = 9, VerticalContentAlignment = VerticalAlignment.Center, Margin = new(8, 0, 0, 0) };
        _inputQty = new() { MinHeight = 48, MaxLength = 9, VerticalContentAlignment = VerticalAlignment.Center };
        _note = new() { MinHeight = 40, MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Center };
        _camera = new();

        Content = Build();
        Loaded += async (_, _) =>
        {
            // `??=` keeps a second Loaded from taking another claim. Each scan event is then
            // handed to OnScan through LookupUi.Ui.
            _claim ??= ctx.Hub.Claim(e => LookupUi.Ui(this, () => OnScan(e)));
            ctx.Runtime.Network.Changed += OnNetwork;
            Render();
            await _c.LoadBasesAsync();
        };
        // Releasing the claim and the network handler here stops a detached screen from reacting
        // to scans or network changes; the next Loaded takes them again.
        Unloaded += (_, _) => { _claim?.Dispose(); _claim = null; ctx.Runtime.Network.Changed -= OnNetwork; };
    }

    /// <summary>
    /// A network change can flip the offline chip and the post button's enabled state, so the
    /// screen re-renders and then reloads the bases.
    /// </summary>
    private void OnNetwork() => LookupUi.Ui(this, async () => { Render(); await _c.LoadBasesAsync(); });

    private UIElement Build()
    {
        AutomationProperties.SetAutomationId(_code, "tsd-cut-code");
        AutomationProperties.SetName(_code, TsdShellStrings.CodeField);
        _code.ToolTip = TsdShellStrings.ScanHint;
        InputFocus(_code);
        _code.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            SubmitCode();
        };
        // Typing re-runs the name search, so the hit list follows the text.
        _code.TextChanged += (_, _) => RenderSearch();

        AutomationProperties.SetAutomationId(_qty, "tsd-cut-qty");
        AutomationProperties.SetName(_qty, TsdShellStrings.Quantity);
        InputFocus(_qty);
        NumbersOnly(_qty);

        AutomationProperties.SetAutomationId(_inputQty, "tsd-cut-input-qty");
        AutomationProperties.SetName(_inputQty, TsdShellStrings.CutInputQty);
        InputFocus(_inputQty);
        NumbersOnly(_inputQty);
        // Empty or unparsable input quantity reaches the draft as 0.
        _inputQty.TextChanged += (_, _) => _c.SetInputQty(Parse(_inputQty.Text) ?? 0);

        AutomationProperties.SetAutomationId(_note, "tsd-cut-note");
        AutomationProperties.SetName(_note, TsdShellStrings.CutNote);
        InputFocus(_note);
        // The note is stored in the draft through a record `with` copy on every keystroke.
        _note.TextChanged += (_, _) => _c.Edit(d => d with { Note = _note.Text });

        StackPanel scan = TsdUx.Column(0, _scanCaption, _code);
        StackPanel qty = TsdUx.Column(0, TsdUx.Caption(TsdShellStrings.Quantity), _qty);
        AutomationProperties.SetAutomationId(_search, "tsd-cut-search");
        _inputQtyCol.Children.Add(_inputQtyCaption);
        _inputQtyCol.Children.Add(_inputQty);
        _top.Children.Add(_offline);
        _top.Children.Add(_inputHost);
        _top.Children.Add(_inputQtyCol);
        _top.Children.Add(_tplHost);
        _top.Children.Add(_msgHost);

        StackPanel head = new();
        head.Children.Add(_top);
        StackPanel scanHost = new() { Margin = new(16, 4, 16, 0) };
        scanHost.Children.Add(_camera);
        scanHost.Children.Add(TsdUx.Split(scan, qty));
        scanHost.Children.Add(_search);
        head.Children.Add(scanHost);
        head.Children.Add(TsdUx.Divider());

        StackPanel foot = new();
        foot.Children.Add(TsdUx.Divider());
        foot.Children.Add(_totals);
        StackPanel note = TsdUx.Column(0, TsdUx.Caption(TsdShellStrings.CutNote), _note);
        note.Margin = new(16, 8, 16, 0);
        foot.Children.Add(note);
        foot.Children.Add(_footer);

        DockPanel shell = new() { LastChildFill = true };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        shell.Children.Add(head);
        shell.Children.Add(foot);
        // The scroll area is added last so that LastChildFill gives it the space left between the
        // docked header and footer.
        shell.Children.Add(LookupUi.Scroll(_rows));
        // Toggles the inline camera: with no child it creates one, otherwise it removes it.
        Button camera = TsdUx.IconButton("", TsdShellStrings.Camera, "tsd-camera-toggle",
            () => _camera.Child = _camera.Child == null ? LookupUi.InlineCamera(_ctx) : null);
        return LookupUi.Scaffold(LookupUi.OpTitle(TsdOperationKind.Cutting), _ctx.Close, shell, camera);
    }

    private void Render()
    {
        bool online = _ctx.Online();
        CutDraft d = _c.Draft;
        // Вход ещё не указан — всегда начинаем с его выбора.
        if (d.InputProductId == null) _pickInput = true;
        _scanCaption.Text = _pickInput ? TsdShellStrings.CutInput : TsdShellStrings.CutAddOutput;

        _offline.Children.Clear();
        if (!online) _offline.Children.Add(LookupUi.OfflineChip(TsdShellStrings.Offline));

        // Вход — кнопка-карточка: активна = сейчас принимаем товар на вход.
        StackPanel inputBody = new();
        inputBody.Children.Add(TsdUx.Caption(TsdShellStrings.CutInput));
        inputBody.Children.Add(d.InputProductId == null
            ? TsdUx.Muted(TsdShellStrings.CutPickInput)
            : TsdUx.Text(d.InputName + (d.InputUnit.Length > 0 ? " · " + LookupUi.UnitLabel(d.InputUnit) : ""), bold: true, wrap: true));
        _inputHost.Child = TsdUx.CardButton(inputBody, "tsd-cut-input", TsdShellStrings.CutInput,
            () => { _pickInput = true; Render(); _code.Focus(); }, borderWidth: _pickInput ? 2 : 1);
        _inputQtyCol.Visibility = d.InputProductId == null ? Visibility.Collapsed : Visibility.Visible;
        _inputQtyCaption.Text = TsdShellStrings.CutInputQty + (d.InputUnit.Length > 0 ? ", " + LookupUi.UnitLabel(d.InputUnit) : "");

        // Шаблон — чипы: «без шаблона» и по одному на каждый шаблон.
        _tplHost.Children.Clear();
        IReadOnlyList<CutTemplate> tpl = _c.Templates;
        if (d.InputProductId != null && tpl.Count > 0)
        {
            WrapPanel chips = TsdUx.Wrap(TsdUx.Chip(TsdShellStrings.CutNoTemplate, d.TemplateId == null, "tsd-cut-template-none",
                () => _c.PickTemplate(null, null)));
            foreach (CutTemplate t in tpl)
            {
                string id = t.Id;
                chips.Children.Add(TsdUx.Chip(t.Name, d.TemplateId == t.Id, "tsd-cut-template-" + t.Id,
                    () => _c.PickTemplate(id, Info)));
            }
            StackPanel ts = TsdUx.Column(2, TsdUx.Caption(TsdShellStrings.CutTemplate), chips);
            ts.Margin = new(0, 6, 0, 0);
            _tplHost.Children.Add(ts);
        }

        _msgHost.Children.Clear();
        if (_c.Message is { } msg)
        {
            TextBlock t = LookupUi.Colored(MessageText(msg), msg.Error ? Danger : Success, "tsd-cut-message");
            t.Margin = new(0, 4, 0, 0);
            _msgHost.Children.Add(t);
        }

        RenderRows(d);

        // Итоги — в единицах входа.
        _totals.Children.Clear();
        if (d.InputProductId != null)
        {
            CutTotals t = d.Totals;
            string unit = LookupUi.UnitLabel(d.InputUnit);
            string? Q(double v) => MovesModel.FmtQty(v) + (unit.Length > 0 ? " " + unit : "");
            // Loss and loss percent are clamped at 0 for display. When outputs exceed the input,
            // the Exceeds warning below shows instead of a negative loss.
            _totals.Children.Add(TsdUx.Text(TsdShellStrings.CutTotals(Q(t.Input), Q(t.Outputs), Q(Math.Max(0, t.Loss)), MovesModel.FmtQty(Math.Max(0, t.LossPct))), bold: true, wrap: true));
            AutomationProperties.SetAutomationId(_totals, "tsd-cut-totals");
            if (t.Exceeds) _totals.Children.Add(LookupUi.Colored(TsdShellStrings.CutExceeds, Danger));
            if (d.Outputs.Count > 0 && d.ByWeight) _totals.Children.Add(TsdUx.Caption(TsdShellStrings.CutByWeight));
        }

        // Очистка — только когда есть что терять: вход или уже введённые выходы.
        _footer.Children.Clear();
        // Clearing also empties the input quantity and note boxes. Their TextChanged handlers
        // write 0 and "" back into the draft after Reset.
        Button clear = LookupUi.TextButton(TsdShellStrings.PoClear, "tsd-cut-clear", () => { _c.Reset(); _inputQty.Text = ""; _note.Text = ""; }, enabled: (d.InputProductId != null || d.Outputs.Count > 0) && !_c.Posting);
        // Posting needs the network, a draft that reports CanPost, and no post already running.
        // The task is discarded because PostAsync handles its own outcome.
        Button post = TsdUx.Button(TsdShellStrings.Post, "tsd-cut-post", () => _ = PostAsync(), ButtonKind.Primary, enabled: online && d.CanPost && !_c.Posting);
        post.Margin = new(8, 0, 0, 0);
        _footer.Children.Add(clear);
        _footer.Children.Add(post);
        RenderSearch();
    }

    /// <summary>Выходы — по строке на товар: название, количество, доля и кнопка снятия.</summary>
    private void RenderRows(CutDraft d)
    {
        // Не перестраиваем строку-карточку при каждом перерисовывании: ввод количества не теряет фокус.
        string key = string.Join("|", d.Outputs.Select(o => o.ProductId));
        // An empty _rows means the first render, which always builds once, even when there are no
        // outputs.
        if (_rows.Children.Count == 0 || key != _rowKey)
        {
            _rowKey = key;
            _rowViews.Clear();
            _rows.Children.Clear();
            TextBlock head = TsdUx.Text("", bold: true, wrap: true);
            head.Margin = new(0, 8, 0, 4);
            _rows.Children.Add(head);
            _rows.Children.Add(_list);
            _list.Children.Clear();
            foreach (CutOutput o in d.Outputs)
            {
                OutputRowView v = new(this, o);
                _rowViews[o.ProductId] = v;
                _list.Children.Add(v.Root);
            }
            Button add = TsdUx.Button(TsdShellStrings.CutAddOutput, "tsd-cut-add", () => { _pickInput = false; Render(); _code.Focus(); });
            add.HorizontalAlignment = HorizontalAlignment.Left;
            add.Margin = new(0, 6, 0, 6);
            _rows.Children.Add(add);
        }
        ((TextBlock)_rows.Children[0]).Text = TsdShellStrings.CutOutputs(d.Outputs.Count);
        _rows.Children[^1].IsEnabled = d.InputProductId != null;
        // The placeholder goes into _list only if _list is empty, so repeated renders with no
        // outputs don't stack placeholders. The next rebuild with outputs clears it.
        if (d.Outputs.Count == 0 && _list.Children.Count == 0)
            _list.Children.Add(TsdUx.Muted(TsdShellStrings.CutEmpty));

        foreach (CutOutput o in d.Outputs)
            if (_rowViews.TryGetValue(o.ProductId, out OutputRowView? v)) v.Update(d, o);
    }

    /// <summary>Числовое поле выхода: количество или доля — применяется по уходу фокуса (Tab) либо по Enter.</summary>
    private TextBox NumberBox(string testId, string name, Action<double?> commit)
    {
        TextBox box = new() { MinHeight = 40, MaxLength = 9, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(box, testId);
        AutomationProperties.SetName(box, name);
        InputFocus(box);
        NumbersOnly(box);
        // The value is committed both when the box loses focus and on Enter, so tabbing away
        // applies it just as Enter does.
        box.LostKeyboardFocus += (_, _) => commit(Parse(box.Text));
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            commit(Parse(box.Text));
        };
        return box;
    }

    private void RenderSearch()
    {
        _search.Children.Clear();
        // At most 8 name hits. Tapping one takes the product with no weight and clears the code
        // box, which in turn clears the hits.
        foreach (TsdProduct p in Hits(_code.Text, 8))
        {
            TsdProduct pp = p;
            Button c = TsdUx.CardButton(TsdUx.Text(p.Name, wrap: true), "tsd-cut-search-" + p.Id, p.Name,
                () => { Take(pp, null); _code.Text = ""; });
            c.Margin = new(0, 2, 0, 2);
            _search.Children.Add(c);
        }
    }

    private IReadOnlyList<TsdProduct> Hits(string query, int limit)
    {
        // Text that doesn't look like a name, such as a typed barcode, yields no hits and is left
        // to SubmitCode and the hub.
        if (!StocktakeSearch.LooksLikeName(query)) return [];
        // The snapshot search returns up to 50 candidates, which StocktakeSearch.ByName narrows to
        // the requested limit.
        return StocktakeSearch.ByName(_ctx.Snapshot.SearchByName(_ctx.Scope, query.Trim(), 50), query, limit, p => p.Name, p => p.Id);
    }

    private CutProductInfo? Info(string productId)
    {
        TsdProduct? p = _ctx.Snapshot.Product(_ctx.Scope, productId);
        return p == null ? null : new(p.Name, p.Unit);
    }

    private string NameOf(string productId)
        => _ctx.Snapshot.Product(_ctx.Scope, productId)?.Name ?? _c.Bases?.Products.GetValueOrDefault(productId)?.Name ?? productId;

    private void SubmitCode()
    {
        string code = _code.Text.Trim();
        // A limit of 2 is enough to tell one match from several. Exactly one is taken directly.
        // None, with non-empty text, is handed to the hub as a manual code. Two or more leave the
        // hit list for the user to choose from.
        IReadOnlyList<TsdProduct> hits = Hits(code, 2);
        if (hits.Count == 1)
        {
            Take(hits[0], null);
            _code.Text = "";
        }
        else if (hits.Count == 0 && code.Length > 0)
        {
            _code.Text = "";
            _ctx.Hub.SubmitManual(code);
        }
    }

    /// <summary>Что делать с найденным по коду/поиску товаром: на вход — запомнить вход; на выход — добавить с весом из кода или количеством из поля.</summary>
    private void Take(TsdProduct p, double? weighed)
    {
        // Confirms the pick before it is applied to either slot.
        _ctx.Feedback(TsdScanEventClass.Ok);
        if (_pickInput)
        {
            _c.SetInput(p.Id, p.Name, p.Unit);
            // A weight read from the code fills the input quantity box, and its TextChanged
            // handler pushes the value into the draft.
            if (weighed != null) _inputQty.Text = MovesModel.FmtQty((double)weighed);
            _pickInput = false;
            // Количество выхода сбрасываем в 1.
            _qty.Text = "1";
            Render();
            // Focus moves to the input quantity so the user can type it right away.
            _inputQty.Focus();
        }
        else
        {
            // A weight from the code takes priority over the quantity field. TakeQty runs only
            // when there is no weight, and it also resets the field to 1.
            _c.AddOutput(p.Id, p.Name, p.Unit, weighed ?? TakeQty());
        }
    }

    /// <summary>Количество выходной строки из поля: пустое/нулевое — 1; поле сбрасывается.</summary>
    private double TakeQty()
    {
        // Examples: "" or "0" give 1, and "2,5" gives 2.5.
        double qty = Parse(_qty.Text) is { } v && v > 0 ? v : 1;
        _qty.Text = "1";
        return qty;
    }

    private void OnScan(ScanEvent e)
    {
        // The raw scan is classified with the context's options and resolved against the local
        // snapshot within the current scope.
        CodeMatch m = CodeResolver.Resolve(_ctx.Snapshot, _ctx.Scope, e.Classify(_ctx.ClassifyOptions));
        switch (m)
        {
            case CodeMatch.Product p:
                // p.Qty carries the weight encoded in the code, if any, into Take.
                Take(p.Item, p.Qty);
                break;
            case CodeMatch.Ambiguous a:
                _ctx.Feedback(TsdScanEventClass.Blocked);
                Note(TsdShellStrings.SeveralProducts(string.Join(", ", a.Products.Select(x => x.Name))));
                break;
            case CodeMatch.Unknown u:
                _ctx.Feedback(TsdScanEventClass.NotFound);
                Note(TsdShellStrings.UnknownCode(u.Code));
                break;
            case CodeMatch.Label:
                _ctx.Feedback(TsdScanEventClass.Blocked);
                Note(TsdShellStrings.NotProductCode);
                break;
            default:
                _ctx.Feedback(TsdScanEventClass.Blocked);
                Note(TsdShellStrings.BadScan);
                break;
        }
    }

    /// <summary>
    /// Scan messages live in the search panel, so the next RenderSearch, from typing or any Render,
    /// replaces them.
    /// </summary>
    private void Note(string text)
    {
        _search.Children.Clear();
        _search.Children.Add(LookupUi.Colored(text, Danger, "tsd-cut-scan-message"));
    }

    private async Task PostAsync()
    {
        // NameOf lets the controller turn product ids into readable names for its messages.
        await _c.PostAsync(NameOf);
        // Only a Posted message counts as success. Any other outcome keeps the draft and text
        // fields as they are for correction.
        if (_c.Message is { Kind: CutMessageKind.Posted })
        {
            _ctx.Feedback(TsdScanEventClass.Ok);
            // После проводки карточка готова к следующему документу.
            _inputQty.Text = "";
            _note.Text = "";
            _pickInput = true;
        }
        else _ctx.Feedback(TsdScanEventClass.Blocked);
        Render();
    }

    /// <summary>
    /// Maps controller messages to screen text. Known failure codes from posting get their own
    /// strings, and any other code is shown through PostFailed with the raw code.
    /// </summary>
    public static string MessageText(CutMessage m) => m.Kind switch
    {
        CutMessageKind.Posted => TsdShellStrings.CutPosted(m.Arg),
        CutMessageKind.Forbidden => TsdShellStrings.CutForbidden,
        CutMessageKind.NotFound => TsdShellStrings.CutNotFound(m.Arg),
        CutMessageKind.NeedsNetwork => TsdShellStrings.PostNeedsNetwork,
        CutMessageKind.Failed => m.Arg switch
        {
            "no_input" => TsdShellStrings.CutErrNoInput,
            "no_outputs" => TsdShellStrings.CutErrNoOutputs,
            "bad_qty" => TsdShellStrings.CutErrBadQty,
            "duplicate_output" => TsdShellStrings.CutErrDuplicate,
            "output_is_input" => TsdShellStrings.CutErrOutputIsInput,
            "bad_share" => TsdShellStrings.CutErrBadShare,
            "shares_not_100" => TsdShellStrings.CutErrSharesNot100,
            "no_priced_output" => TsdShellStrings.CutErrNoPricedOutput,
            "outputs_exceed_input" => TsdShellStrings.CutExceeds,
            _ => TsdShellStrings.PostFailed(m.Arg),
        },
        _ => TsdShellStrings.PostFailed(m.Arg),
    };

    /// <summary>
    /// Accepts a comma as the decimal separator: "1,5" becomes 1.5. Empty, unparsable or NaN text
    /// gives null.
    /// </summary>
    private static double? Parse(string text)
        => double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) && !double.IsNaN(v) ? v : null;

    /// <summary>
    /// Rejects typed characters other than digits, comma and period.
    /// </summary>
    private static void NumbersOnly(TextBox box) => box.PreviewTextInput += (_, e) =>
        e.Handled = !e.Text.All(ch => char.IsDigit(ch) || ch == ',' || ch == '.');

    /// <summary>
    /// Tells the context while a text box holds keyboard focus.
    /// </summary>
    private void InputFocus(TextBox box)
    {
        box.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        box.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
    }

    /// <summary>Строка одного выхода: количество, доля и выход в % обновляются на месте, без перестроения списка.</summary>
    private sealed class OutputRowView
    {
        /// <summary>
        /// The quantity and share boxes are built once per row; Update refreshes their text.
        /// </summary>
        private readonly TextBox _qty, _share;
        private readonly TextBlock _yield = TsdUx.Caption("");
        public UIElement Root { get; }

        public OutputRowView(CuttingScreen s, CutOutput o)
        {
            string pid = o.ProductId;
            StackPanel head = new();
            Button remove = LookupUi.TextButton(TsdShellStrings.CutRemove, "tsd-cut-line-remove-" + pid,
                () => s._c.Edit(d => d.RemoveOutput(pid)), enabled: true);
            head.Children.Add(TsdUx.Split(TsdUx.Text(o.Name, bold: true, wrap: true), remove));
            // An emptied quantity box commits 0, while an emptied share box commits null and
            // clears the share.
            _qty = s.NumberBox("tsd-cut-line-qty-" + pid, TsdShellStrings.Quantity, v => s._c.Edit(d => d.SetOutputQty(pid, v ?? 0)));
            _share = s.NumberBox("tsd-cut-line-share-" + pid, TsdShellStrings.CutShare, v => s._c.Edit(d => d.SetOutputShare(pid, v)));
            string unit = LookupUi.UnitLabel(o.Unit);
            StackPanel qty = TsdUx.Column(0, TsdUx.Caption(TsdShellStrings.Quantity + (unit.Length > 0 ? ", " + unit : "")), _qty);
            StackPanel share = TsdUx.Column(0, TsdUx.Caption(TsdShellStrings.CutShare), _share);
            share.Margin = new(8, 0, 0, 0);
            head.Children.Add(TsdUx.Split(qty, share));
            head.Children.Add(_yield);
            UserControl group = TsdUx.Group("tsd-cut-line-" + pid, head, o.Name);
            group.Margin = new(0, 4, 0, 4);
            Root = group;
        }

        public void Update(CutDraft d, CutOutput o)
        {
            // A box that holds keyboard focus is not overwritten, so a render caused by another
            // change doesn't replace what the user is typing.
            if (!_qty.IsKeyboardFocusWithin) _qty.Text = MovesModel.FmtQty(o.Qty);
            if (!_share.IsKeyboardFocusWithin) _share.Text = o.CostSharePct is { } v ? MovesModel.FmtQty(v) : "";
            double? y = d.YieldPctOf(o);
            _yield.Text = y is { } r ? TsdShellStrings.CutYield(MovesModel.FmtQty(r)) : "";
            // The yield line is hidden whenever the draft has no yield for this output.
            _yield.Visibility = y == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
