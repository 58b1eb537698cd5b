/*
 * Shows a location's receipts history: a search that lists matching receipts, and one receipt
 * opened with its lines, from which a sale is refunded by line, a copy or gift receipt is printed,
 * or a copy is sent. Loading starts in the constructor without being awaited, so the first draw
 * has no history and Find stays disabled until it arrives. Handlers write the shared fields (open
 * receipt, typed quantities, pay method, status text) and call Draw, which rebuilds the page from
 * them. After a refund the receipt is fetched again, so the remaining quantities shown come from
 * the history.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Money;
using Garvora.Pos.Money.GiftReceipt;

namespace Garvora.App.Pos;

/// <summary>
/// The location's receipts (<see cref="ReceiptsHistory"/> over the receipts mirror, opened by
/// <see cref="Garvora.Pos.Controller.PosOrderController.OpenReceiptsHistoryAsync"/>): a search, the page of receipts it finds,
/// and the receipt opened with its lines. An open sale is refunded by line through the refund saga
/// (<see cref="RefundForm"/>, <see cref="Garvora.Pos.Controller.PosOrderController.RefundSaleAsync"/>), and any receipt's copy is
/// sent by e-mail, SMS or link (<see cref="ReceiptSendClient"/>, in <see cref="ReceiptSendTexts"/>' words).
/// </summary>
internal sealed class PosReceiptsSheet : PosPage
{
    private readonly TextBox _query = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly TextBox _reason = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly TextBox _contact = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly TextBox _days = new() { MinWidth = 50, Margin = new Thickness(4) };
    private GiftReceiptKind _gift = GiftReceiptKind.Gift;
    /// <summary>
    /// Quantity boxes for the open receipt's lines, keyed by line index; they are reused across
    /// redraws so typed text survives Draw, and cleared on every Open because the indices belong to
    /// one receipt.
    /// </summary>
    private readonly Dictionary<int, TextBox> _qty = [];
    /// <summary>
    /// The send texts follow the current UI culture's name.
    /// </summary>
    private readonly ReceiptSendTexts _send = ReceiptSendTexts.ForLocale(CultureInfo.CurrentUICulture.Name);
    private ReceiptsHistory? _history;
    private IReadOnlyList<ReceiptSummary> _page = [];
    private Receipt? _open;
    /// <summary>
    /// How a refund is paid out; preset from the opened receipt.
    /// </summary>
    private ReceiptPayMethod _method = ReceiptPayMethod.Cash;
    /// <summary>
    /// The one status line drawn under the page; null draws nothing.
    /// </summary>
    private string? _result;

    /// <summary>The history; with <paramref name="lastOfShift"/>, the open shift's last receipt opened at once.</summary>
    public PosReceiptsSheet(PosMode till, bool lastOfShift = false) : base(till)
    {
        // The history is disposed when the page stops, if loading got that far.
        OnStop(() => _history?.Dispose());
        _ = LoadAsync(lastOfShift);
        Draw();
    }

    private async Task LoadAsync(bool lastOfShift)
    {
        try
        {
            _history = await Till.Controller.OpenReceiptsHistoryAsync(Till.LocationId);
            // A null history means the location keeps no receipts, so the page shows the message
            // and no list.
            if (_history is null) _result = "No receipts are kept for this location yet.";
            else if (lastOfShift)
                Open(Till.OpenShift.Value is { } shift ? _history.LastOfShift(shift.Id) : null, "No receipt in the open shift yet.");
            else Search();
        }
        catch (Exception ex) { _result = ex.Message; }
        // The redraw goes through the dispatcher, which updates the controls on their own thread.
        await Dispatcher.InvokeAsync(Draw);
    }

    /// <summary>
    /// Without a history, or when the page has no items, the list is empty.
    /// </summary>
    private void Search() => _page = _history?.QueryPage(new ReceiptFilter { Query = _query.Text }).Items ?? [];

    private void Open(Receipt? receipt, string none)
    {
        _open = receipt;
        _qty.Clear();
        _result = receipt is null ? none : null;
        // Only a card payment keeps Card; every other pay method presets the refund to Cash.
        if (receipt is not null) _method = ReceiptWire.PayMethodOf(receipt.PayMethod) == ReceiptPayMethod.Card ? ReceiptPayMethod.Card : ReceiptPayMethod.Cash;
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Row([PosViews.Text("Receipt"), _query, PosViews.Button("Find", () =>
        {
            Search();
            _open = null;
            Draw();
        }, _history is not null)]));
        if (_open is { } rc) page.Children.Add(Detail(rc));
        else
            foreach (var s in _page)
                page.Children.Add(PosViews.Button($"#{s.Receipt.Number}  {s.Receipt.IssuedAt}  {s.Receipt.Type}  {s.Receipt.Total:0.00} {s.Receipt.Currency}",
                    () => { Open(_history!.Details(s.Receipt.Id), _send.PickNotFound); Draw(); }));
        if (_result is { } r) page.Children.Add(PosViews.Text(r));
        return page;
    }

    private StackPanel Detail(Receipt rc)
    {
        var sale = rc.Type == "sale";
        var panel = PosViews.Column(PosViews.Text(ReceiptSendTexts.Fill(_send.ReceiptLine, "num", rc.Number.ToString(CultureInfo.InvariantCulture))
            + $"  {rc.IssuedAt}  {rc.Type}  {rc.PayMethod}"));
        for (var i = 0; i < rc.Items.Count; i++)
        {
            var item = rc.Items[i];
            var line = PosViews.Row([PosViews.Text($"{item.Qty:0.##} × {item.Name}  {item.LineTotal:0.00}")]);
            // Only sales get quantity boxes, created on first draw and fetched from the dictionary
            // afterwards.
            if (sale) line.Children.Add(PosViews.Detached(_qty.TryGetValue(i, out var box) ? box : _qty[i] = new TextBox { MinWidth = 50, Margin = new Thickness(4) }));
            panel.Children.Add(line);
        }
        panel.Children.Add(PosViews.Text($"Total {rc.Total:0.00} {rc.Currency}"));
        if (sale)
        {
            panel.Children.Add(PosViews.Row([PosViews.Text("Reason"), _reason,
                .. new[] { ReceiptPayMethod.Cash, ReceiptPayMethod.Card }.Select(m =>
                    (UIElement)PosViews.Button((m == _method ? "✓ " : "") + m, () => { _method = m; Draw(); })),
                PosViews.Button("Refund", () => RefundAsync(rc), Till)]));
        }
        panel.Children.Add(PosViews.Button("Print copy", async () => { _result = await Till.PrintCopyAsync(rc); Draw(); }, Till));
        if (PosGiftReceipt.Allowed(rc))
            panel.Children.Add(PosViews.Row([
                .. new[] { (GiftReceiptKind.Gift, Till.GiftLabels.TitleGift), (GiftReceiptKind.Exchange, Till.GiftLabels.TitleExchange) }.Select(k =>
                    (UIElement)PosViews.Button((_gift == k.Item1 ? "✓ " : "") + k.Item2, () => { _gift = k.Item1; Draw(); })),
                .. _gift == GiftReceiptKind.Exchange ? [PosViews.Text("Days to exchange"), _days] : Array.Empty<UIElement>(),
                PosViews.Button("Print", () => GiftAsync(rc), Till)]));
        panel.Children.Add(PosViews.Row([PosViews.Text(_send.ContactLabel), _contact,
            PosViews.Button(_send.SendEmail, () => SendAsync(rc, ReceiptSendChannel.Email), Till),
            PosViews.Button(_send.SendSms, () => SendAsync(rc, ReceiptSendChannel.Sms), Till),
            PosViews.Button(_send.QrButton, () => SendAsync(rc, ReceiptSendChannel.Link), Till)]));
        panel.Children.Add(PosViews.Button(_send.Close, () => { _open = null; Draw(); }));
        return panel;
    }

    /// <summary>The lines' quantities as typed, checked against what the sale still holds, refunded through the saga.</summary>
    private async Task RefundAsync(Receipt sale)
    {
        // Earlier refunds linked to this sale let the form check what each line still holds.
        var linked = _history!.RefundContext(sale.Id)?.Linked ?? [];
        var form = RefundForm.Of(sale, linked, _qty.ToDictionary(q => q.Key, q => q.Value.Text));
        if (!form.CanConfirm(false))
        {
            _result = form.ExceededLine is { } line ? $"Line {line + 1} has less left to refund." : "Enter the quantity to refund.";
            Draw();
            return;
        }
        // A blank or whitespace reason is sent as null; the shift id is null when no shift is
        // open.
        var outcome = await Till.Controller.RefundSaleAsync(sale.LocationId, Till.OpenShift.Value?.Id, sale.Id, sale, form.Wanted, form.Full,
            form.HadPriorRefunds, _reason.Text.Trim() is { Length: > 0 } r ? r : null, _method, form.Restock, null, CancellationToken.None);
        // The total is shown without its sign, so a refund total of -12.50 reads "Refunded 12.50".
        _result = $"Refunded {Math.Abs(outcome.Refund.Total):0.00} {sale.Currency}" + (outcome.Fiscal.Ok ? "" : $" (fiscal register: {outcome.Fiscal.Error})");
        _reason.Clear();
        // Reopening re-fetches the sale, which clears the typed quantities and presets the pay
        // method again.
        Open(_history.Details(sale.Id), _send.PickNotFound);
        Draw();
    }

    /// <summary>The sale's gift or exchange receipt (<see cref="PosGiftReceipt.Document"/>): the lines still held, or those whose
    /// quantity is typed, with the exchange window where it is one.</summary>
    private async Task GiftAsync(Receipt sale)
    {
        // The gift receipt starts from what each line still holds after earlier refunds.
        var lines = PosGiftReceipt.Lines(sale, ReceiptsMath.RemainingByLine(sale, _history!.RefundContext(sale.Id)?.Linked ?? []));
        // Only boxes whose text parses to a quantity above zero count; blank boxes are skipped.
        var picked = _qty.Where(q => ReceiptsMath.ParseRefundQty(q.Value.Text) > 0).ToDictionary(q => q.Key, q => ReceiptsMath.ParseRefundQty(q.Value.Text));
        // With nothing typed, every remaining line goes on the gift receipt.
        if (picked.Count > 0) lines = PosGiftReceipt.Pick(lines, picked);
        // The typed exchange window is read only for an exchange receipt; a gift receipt carries
        // none.
        var days = _gift == GiftReceiptKind.Exchange ? PosGiftReceipt.DaysOf(_days.Text) : null;
        // A null document means no line can be printed, and the message is shown instead.
        _result = PosGiftReceipt.Document(new GiftReceiptPrintData(_gift, Till.TillLocation?.DisplayName ?? "", sale, lines, days, Till.GiftLabels,
            sale.IssuedAt)) is { } doc
            ? await Till.PrintSlipAsync(doc, PosGiftReceipt.NewOpId(sale.Id), PosGiftReceipt.DocKind)
            : "Nothing on this receipt can go on a gift receipt.";
        Draw();
    }

    private async Task SendAsync(Receipt rc, ReceiptSendChannel channel)
    {
        string? to = null;
        // A link needs no contact, so the recipient stays null for it.
        if (channel != ReceiptSendChannel.Link)
        {
            var contact = ReceiptSendRules.Parse(_contact.Text, Till.Ports.Location(rc.LocationId).Country);
            // The contact must match the channel: an e-mail address typed before pressing SMS
            // fails as an invalid phone.
            if (contact is null || (contact.Kind == ReceiptContactKind.Email) != (channel == ReceiptSendChannel.Email))
            {
                _result = channel == ReceiptSendChannel.Email ? _send.ErrorInvalidEmail : _send.ErrorInvalidPhone;
                Draw();
                return;
            }
            to = contact.Value;
        }
        try
        {
            // Each send carries a new GUID string and the UI culture's two-letter language.
            var sent = await new ReceiptSendClient(Till.Post).SendAsync(rc.LocationId, rc.Id, channel, to,
                CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, Guid.NewGuid().ToString());
            // A success shows the link, or the sent-to text filled with the masked recipient (the
            // typed one when none comes back), the send count and the channel's maximum.
            _result = !sent.Ok ? _send.Error(ReceiptSendError.Failed) : channel == ReceiptSendChannel.Link ? sent.Link
                : ReceiptSendTexts.Fill(ReceiptSendTexts.Fill(ReceiptSendTexts.Fill(_send.SentTo, "to", sent.ToMasked ?? to!),
                    "n", sent.Sent.ToString(CultureInfo.InvariantCulture)), "max", ReceiptSendRules.SendMax(channel).ToString(CultureInfo.InvariantCulture));
        }
        catch (ReceiptSendFailure f) { _result = _send.Error(f.Reason); }
        Draw();
    }
}
