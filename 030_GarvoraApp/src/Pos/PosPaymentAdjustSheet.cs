using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// <c>paymentAdjust</c>: a sale picked from the location's receipts, its order read
/// (<see cref="Garvora.Pos.Controller.PosOrderController.PaymentAdjustOrderAsync"/>), part of one of its payments moved to
/// another method with a reason (<see cref="PosPaymentAdjust.Evaluate"/>, a senior PIN where it asks for one), then run
/// (<see cref="PosPaymentAdjustRun.RunAsync"/>: the op sent on the order and confirmed on its re-read) and mirrored as the
/// sale's correction receipt; an unconfirmed run or an unposted correction receipt is kept as the location's adjustment
/// debt, listed here (<see cref="Garvora.Pos.Controller.PosOrderController.PaymentAdjustDebts"/>) to be run again, or
/// dropped where nothing was issued and it failed for good. Texts of <see cref="PosPaymentAdjustTexts"/>.
/// </summary>
internal sealed class PosPaymentAdjustSheet : PosPage
{
    private readonly PosPaymentAdjustTexts _t;
    private readonly PosPinPrompt _pin;
    private readonly TextBox _amount = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly TextBox _reasonText = new() { MinWidth = 200, Margin = new Thickness(4) };
    private IReadOnlyList<Receipt>? _sales;
    private Receipt? _sale;
    private AdjustOrder? _order;
    private string? _from, _to, _reason, _note;
    private bool _voided;

    public PosPaymentAdjustSheet(PosMode till) : base(till)
    {
        _t = PosPaymentAdjustTexts.ForLocale(till.Lang);
        _pin = new PosPinPrompt(till, Draw);
        _note = _t.Loading;
        Draw();
        _ = LoadAsync();
    }

    private string Country => Till.TillLocation?.Country ?? "";

    private async Task LoadAsync()
    {
        try
        {
            _sales = (await Till.Controller.LoadReceiptsAsync(Till.LocationId))
                .Where(r => r.Type == "sale" && r.OrderId is not null).OrderByDescending(r => r.Number).Take(20).ToList();
            _note = null;
        }
        catch (Exception ex) { _note = ex.Message; }
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column(_pin.Render(), PosViews.Text(_t.Title));
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        if (_sale is null || _order is null)
        {
            foreach (var debt in Till.Controller.PaymentAdjustDebts(Till.LocationId))
                page.Children.Add(PosViews.Row([
                    PosViews.Text($"#{debt.ReceiptNumber}: {_t.MethodLabel(debt.Verdict.FromMethod ?? "")} → {_t.MethodLabel(debt.Verdict.ToMethod ?? "")} {Till.Price(debt.Verdict.Amount)} · {debt.Error ?? _t.NotApplied}"),
                    PosViews.Button(_t.Apply, () => SettleAsync(debt.ToAttempt(), debt), Till),
                    debt.Droppable ? PosViews.Button(_t.Cancel, () => { Till.Controller.RemovePaymentAdjustDebt(debt.OpId); Draw(); }) : PosViews.Text(""),
                ]));
            page.Children.Add(PosViews.Text(_t.Intro));
            foreach (var r in _sales ?? [])
                page.Children.Add(PosViews.Button($"#{r.Number} · {r.IssuedAt} · {Till.Price(r.Total)}", () => PickAsync(r), Till));
        }
        else
        {
            var methods = PosPaymentAdjust.ReceiptTendersNow(_sale).Select(x => $"{_t.MethodLabel(x.Method)} {Till.Price(x.Amount)}");
            page.Children.Add(PosViews.Text($"#{_sale.Number}: {string.Join(", ", methods)}"));
            page.Children.Add(PosViews.Row([PosViews.Text(_t.From), .. PosPaymentAdjust.Sources(_order, Country)
                .Select(m => Pick(_t.MethodLabel(m), _from == m, () => { _from = m; _to = null; }))]));
            if (_from is { } from)
            {
                page.Children.Add(PosViews.Text(PosPaymentAdjustTexts.Fill(_t.LeftHint, "amount",
                    Till.Price(PosPaymentAdjust.Left(_order.Tenders, _order.Adjustments, from)))));
                page.Children.Add(PosViews.Row([PosViews.Text(_t.To), .. PosPaymentAdjust.Targets(from, Country)
                    .Select(m => Pick(_t.MethodLabel(m), _to == m, () => _to = m))]));
            }
            if (_from == "card" && _to == "cash")
                page.Children.Add(Pick(_t.TerminalVoided, _voided, () => _voided = !_voided));
            page.Children.Add(PosViews.Row([PosViews.Text(_t.Amount), _amount]));
            page.Children.Add(PosViews.Row([PosViews.Text(_t.Reason), .. Settings().Reasons
                .Select(r => Pick(_t.ReasonLabel(r), _reason == r, () => _reason = r))]));
            page.Children.Add(PosViews.Row([PosViews.Text(_t.ReasonText), _reasonText]));
            page.Children.Add(PosViews.Button(_t.Apply, ApplyAsync, Till, _from is not null && _to is not null && _reason is not null));
        }
        page.Children.Add(PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    private UIElement Pick(string text, bool on, Action pick) => PosViews.Button((on ? "✓ " : "") + text, () => { pick(); Draw(); });

    private PosPaymentAdjustSettings Settings() => Till.Settings.PaymentAdjustOf(Till.LocationId);

    /// <summary>The picked sale's order as it reads now; an unreadable order is the load error shown.</summary>
    private async Task PickAsync(Receipt sale)
    {
        var canon = await Till.Controller.PaymentAdjustOrderAsync(Till.LocationId, sale.OrderId!);
        (_sale, _order, _from, _to) = (sale, canon is null ? null : PosPaymentAdjust.OrderOf(canon, Till.OpenShift.Value?.Id, LocalDay), null, null);
        _note = canon is null ? _t.LoadError : null;
        Draw();
    }

    private static string LocalDay(string? iso) => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
        ? at.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";

    /// <summary>The move judged, a senior PIN asked where it needs one, then run, mirrored, or kept as a debt.</summary>
    private async Task ApplyAsync()
    {
        var given = new AdjustGiven
        {
            Country = Country, Online = Till.Network.IsOnline(), Today = LocalDay(DateTimeOffset.Now.ToString("o")),
            CurrentShiftId = Till.OpenShift.Value?.Id, Settings = Till.Settings.PaymentAdjustRawOf(Till.LocationId)!,
            Operator = Till.Controller.PaymentAdjustOperatorOf(Till.Rights, Till.Me.Sub), Order = _order!,
        };
        var input = new AdjustInput(_from!, _to!, PosPaymentAdjust.ParseAmount(_amount.Text), _reason!, _reasonText.Text, _voided);
        var verdict = PosPaymentAdjust.Evaluate(given, input);
        // The approval as the till's checkout takes it: a manager's PIN, or a manager asked on another device.
        if (verdict.NeedsPin && await Till.Ports.RequestApprovalAsync(ApprovalKind.Refund, _t.PinNote) is { } approval)
            verdict = PosPaymentAdjust.Evaluate(given, input with { Approver = new(approval.BySub, PosPermissions.Of(approval.ByRole, null).CanApprove) });
        if (!verdict.Ok)
        {
            _note = _t.RefusalText(verdict.Refusal ?? "") is { } refusal
                ? PosPaymentAdjustTexts.Fill(refusal, "days", Settings().WindowDays.ToString(CultureInfo.InvariantCulture)) : verdict.Refusal;
            Draw();
            return;
        }
        var sale = _sale!;
        var opId = "adj-" + Guid.NewGuid().ToString("N");
        var attempt = new PaymentAdjustAttempt(opId, sale.OrderId!, verdict, _reasonText.Text, verdict.Shift?.Target ?? "original",
            _voided, new AdjustPair([], 0, "no fiscal pair"));
        await SettleAsync(attempt, new PaymentAdjustDebt
        {
            OpId = opId, LocationId = Till.LocationId, OrderId = sale.OrderId!, ReceiptId = sale.Id, ReceiptNumber = sale.Number,
            OrderNumber = sale.OrderNumber, Verdict = verdict, Reason = _reasonText.Text, CountIn = attempt.CountIn,
            TerminalVoided = _voided, Pair = attempt.Pair,
            CreatedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        });
    }

    /// <summary>The adjustment run (again, for a debt) and its correction receipt posted; once both are through the
    /// debt is closed, else it is kept with this try and what failed is shown.</summary>
    private async Task SettleAsync(PaymentAdjustAttempt attempt, PaymentAdjustDebt debt)
    {
        var loc = debt.LocationId;
        var stage = await PosPaymentAdjustRun.RunAsync(attempt, new PaymentAdjustPorts(
            async (id, ct) => (await Till.Controller.PaymentAdjustOrderAsync(loc, id, ct))!,
            (id, op, ct) => Till.Controller.PaymentAdjustSendAsync(loc, id, op, ct)));
        if (stage == PaymentAdjustStage.Done && !await Till.Controller.PaymentAdjustMirrorAsync(
                PosPaymentAdjust.ReceiptMirrorBody(loc, debt.OpId, debt.ReceiptId, debt.Verdict)))
            attempt.Error = "The correction receipt was not recorded.";
        if (stage == PaymentAdjustStage.Done && attempt.Error is null)
        {
            Till.Controller.RemovePaymentAdjustDebt(debt.OpId);
            (_sale, _order) = (null, null);
            await LoadAsync();
            _note = _t.Done;
        }
        else
        {
            Till.Controller.SavePaymentAdjustDebt(debt.With(attempt, DateTimeOffset.UtcNow, tried: true));
            _note = attempt.Error ?? _t.NotApplied;
        }
        Draw();
    }
}
