/*
 * Takes a refund without a receipt through a RefundNoReceiptFlow, whose ports read the till's
 * location, shift, operator rights, menu and catalogue and pass the finished request to the
 * controller. The sheet redraws whenever the flow's state changes. Every button calls Keep first,
 * so the text typed in the name, quantity, price and reason boxes reaches the form before the
 * button's own edit runs. While the sheet is open, the till's PIN prompt answers from this sheet's
 * PIN box. The rights config is loaded before the flow is opened.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Money;
using Garvora.Pos.Permissions;

namespace Garvora.App.Pos;

/// <summary>
/// A refund without a receipt (<see cref="RefundNoReceiptFlow"/>, submitted through
/// <see cref="Garvora.Pos.Controller.PosOrderController.RefundWithoutReceiptAsync"/>): items found in the menu or scanned, or a
/// free amount, their quantity and price, the reason and the method; a senior's PIN where the role needs one. A refund by
/// receipt is found in the receipts history (<see cref="PosReceiptsSheet"/>).
/// </summary>
internal sealed class PosRefundSheet : PosPage
{
    private readonly RefundNoReceiptFlow _flow;
    private readonly TextBox _search = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly TextBox _reason = new() { MinWidth = 240, Margin = new Thickness(4) };
    private readonly PasswordBox _pin = new() { MinWidth = 100, Margin = new Thickness(4) };
    /// <summary>
    /// The text boxes of each form line, keyed by the line's key and kept across redraws so typed
    /// text survives Render; Keep reads them back into the form.
    /// </summary>
    private readonly Dictionary<string, (TextBox Name, TextBox Qty, TextBox Price)> _lines = [];
    /// <summary>
    /// Stays null until OpenAsync has loaded it; both permission ports read this field at call
    /// time, so they pick up the loaded value.
    /// </summary>
    private PosPermissionsConfig? _permissions;

    public PosRefundSheet(PosMode till) : base(till)
    {
        var ctl = till.Controller;
        _flow = new RefundNoReceiptFlow(new RefundNoReceiptPorts
        {
            LocationId = () => till.LocationId,
            Currency = () => till.Ports.Location(till.LocationId).Currency,
            Locale = () => CultureInfo.CurrentUICulture.Name,
            // The till runs only as a cloud start (a provisioned station is sent to sign in).
            StationMode = () => false,
            Online = till.Network.IsOnline,
            OpenShiftId = () => till.OpenShift.Value?.Id,
            Permissions = () => PosPermissions.ForOperator(ctl.ActiveOperator.Value?.Role ?? till.Me.Role, ctl.ActiveOperator.Value?.Pos, _permissions),
            PermissionsOfRole = role => PosPermissions.Of(role, _permissions),
            Country = () => till.Ports.Location(till.LocationId).Country,
            Menu = () => ctl.Taking.Value.Categories,
            Inventory = async ct => await ctl.CatalogIndexAsync(ct),
            RequestApproval = async detail => await till.Ports.RequestApprovalAsync(ApprovalKind.Refund, detail),
            BuildAudit = approval => till.Ports.Audit(approval!),
            Submit = (req, progress, ct) => ctl.RefundWithoutReceiptAsync(req, progress!, ct),
            NewOpBase = () => Guid.NewGuid().ToString("N"),
            Log = (ex, what) => till.Ports.Flash(what + ": " + ex.Message),
        });
        // A senior approves with the PIN typed on this sheet.
        var askPin = till.Ports.AskPin;
        // The previous prompt is captured first so OnStop can put it back; otherwise later
        // approvals elsewhere would keep reading this sheet's box.
        till.Ports.AskPin = _ => Task.FromResult<string?>(_pin.Password);
        OnStop(() => till.Ports.AskPin = askPin);
        Listen(_flow.State);
        // Runs without being awaited: Open is called only after the permissions load, so the flow
        // never opens with a null config.
        _ = OpenAsync();
    }

    private async Task OpenAsync()
    {
        _permissions = await Till.Controller.LoadPosPermissionsAsync();
        _flow.Open();
    }

    protected override UIElement Render()
    {
        var t = _flow.T;
        var ui = _flow.State.Value;
        var page = PosViews.Column(PosViews.Row([PosViews.Text(t.Title),
            PosViews.Button("By receipt", () => Till.Show(new PosReceiptsSheet(Till)))]));
        // Done and warning messages show even when there is no form; without a form, the header
        // and these messages are all that is drawn.
        if (ui.Done is { } done) page.Children.Add(PosViews.Text(done));
        if (ui.Warning is { } warning) page.Children.Add(PosViews.Text(warning));
        if (ui.Form is not { } f) return page;
        page.Children.Add(PosViews.Row([PosViews.Text(t.SearchLabel), _search, PosViews.Button("OK", () =>
        {
            Keep();
            _flow.Scan(_search.Text);
        }), PosViews.Button(t.AddFree, () =>
        {
            Keep();
            _flow.Edit(x => RefundNoReceipt.AddFree(x, t.FreeLineName));
        })]));
        // Search hits appear only while the form's query is non-empty, and each hit button picks
        // that catalogue item into the form.
        if (f.Query.Length > 0)
        {
            var hits = RefundNoReceipt.Search(f.Catalog, f.Query);
            page.Children.Add(hits.Count == 0 ? PosViews.Text(t.NoMatches) : PosViews.Row(hits.Select(i => (UIElement)PosViews.Button($"{i.Name}  {i.Price:0.00}", () =>
            {
                Keep();
                _flow.Edit(x => RefundNoReceipt.Pick(x, i));
            }))));
        }
        if (f.Lines.Count == 0) page.Children.Add(PosViews.Text(t.Empty));
        foreach (var line in f.Lines)
        {
            // Boxes are created once per line key from the line's current texts and then reused,
            // so a redraw never overwrites what the cashier typed.
            var boxes = _lines.TryGetValue(line.Key, out var b) ? b : _lines[line.Key] = (Box(line.Name, 160), Box(line.QtyText, 50), Box(line.PriceText, 70));
            page.Children.Add(PosViews.Row([boxes.Name, PosViews.Text(t.Qty), boxes.Qty, PosViews.Text(t.Price), boxes.Price,
                PosViews.Button(t.Remove, () =>
                {
                    Keep();
                    // The line's boxes are dropped before the form line is removed, so later Keep
                    // calls write nothing for a key that no longer exists.
                    _lines.Remove(line.Key);
                    _flow.Edit(x => RefundNoReceipt.Remove(x, line.Key));
                })]));
        }
        // One button per method, with a check mark on the form's current one; picking one saves
        // the boxes first, then sets Method.
        page.Children.Add(PosViews.Row([PosViews.Text(t.Method),
            .. new[] { (ReceiptPayMethod.Cash, t.Cash), (ReceiptPayMethod.Card, t.Card) }.Select(m => (UIElement)PosViews.Button(
                (f.Method == m.Item1 ? "✓ " : "") + m.Item2, () =>
                {
                    Keep();
                    _flow.Edit(x => x with { Method = m.Item1 });
                }))]));
        page.Children.Add(PosViews.Row([PosViews.Text(t.Reason), _reason]));
        // The PIN row appears only when the form says a senior is needed; the PIN is then read
        // through the replaced AskPin.
        if (f.NeedsSenior) page.Children.Add(PosViews.Row([PosViews.Text(t.SeniorNeeded), _pin]));
        page.Children.Add(PosViews.Text($"{t.Total}: {RefundNoReceipt.Total(f.Lines, f.Currency):0.00} {f.Currency}"));
        page.Children.Add(PosViews.Row([PosViews.Button(t.Confirm, () =>
        {
            // Keep runs before submitting so the request carries the latest typed names,
            // quantities, prices and reason.
            Keep();
            return _flow.SubmitAsync();
        }, Till, _flow.CanSubmit), PosViews.Button(t.Cancel, () => _flow.Close())]));
        if (f.Error is { } error) page.Children.Add(PosViews.Text(error));
        return page;
    }

    private static TextBox Box(string text, double width) => new() { Text = text, MinWidth = width, Margin = new Thickness(4) };

    /// <summary>What the boxes read goes into the form before anything else changes it.</summary>
    private void Keep() => _flow.Edit(f =>
    {
        // Each line's setters are chained in the order name, quantity, price, all inside one Edit,
        // so the form changes once for all boxes.
        foreach (var (key, (name, qty, price)) in _lines)
            f = RefundNoReceipt.SetPrice(RefundNoReceipt.SetQty(RefundNoReceipt.SetName(f, key, name.Text), key, qty.Text), key, price.Text);
        return f with { Reason = _reason.Text };
    });
}
