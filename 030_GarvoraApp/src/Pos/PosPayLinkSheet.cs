using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Models;
using Garvora.Pos.Controller;
using Garvora.Pos.Money.PayLink;

namespace Garvora.App.Pos;

/// <summary>
/// <c>payLinkSend</c>: the saved bill sent to the guest as a payment link on one of the location's channels
/// (<see cref="PosOrderController.PayLinkCreateAsync"/>, the contact checked by <see cref="PosPayLink.LocalRefusal"/>),
/// then its payment checked (<see cref="PosOrderController.PayLinkStatusAsync"/>) or the link cancelled
/// (<see cref="PosOrderController.PayLinkCancelAsync"/>); texts of <see cref="PosPayLinkTexts"/>. The link the till
/// last heard of is kept on <see cref="PosMode.PayLinks"/>, so the command reads "waiting" while it is active.
/// </summary>
internal sealed class PosPayLinkSheet : PosPage
{
    private readonly PosPayLinkTexts _t;
    private readonly TextBox _contact = new() { MinWidth = 200, Margin = new Thickness(4) };
    private string _channel;
    private string? _note;

    public PosPayLinkSheet(PosMode till) : base(till)
    {
        _t = PosPayLinkTexts.ForLocale(till.Lang);
        _channel = till.Settings.PayLinkOf(till.LocationId).Channels.FirstOrDefault() ?? "email";
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_t.Title));
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        if (Till.Controller.Taking.Value.TargetOrder is not { } order) page.Children.Add(PosViews.Text(_t.SaveFirst));
        else if (Till.PayLinks.GetValueOrDefault(order.OrderId) is { } link && link.EffectiveState(DateTimeOffset.UtcNow) == PosPayLink.Active)
        {
            page.Children.Add(PosViews.Text(_t.Waiting.Replace("{time}", link.ExpiresAt ?? "")));
            if (link.Url is { } url) page.Children.Add(PosViews.Text($"{_t.Open}: {url}"));
            page.Children.Add(PosViews.Row([
                PosViews.Button(_t.Check, () => CallAsync(order, Till.Controller.PayLinkStatusAsync(order)), Till),
                PosViews.Button(_t.CancelLink, () => CallAsync(order, Till.Controller.PayLinkCancelAsync(order)), Till),
            ]));
        }
        else
        {
            page.Children.Add(PosViews.Text(_t.Intro));
            page.Children.Add(PosViews.Row([PosViews.Text(_t.Channel), .. Till.Settings.PayLinkOf(order.LocationId).Channels.Select(c =>
                (UIElement)PosViews.Button((c == _channel ? "✓ " : "") + _t.ChannelLabel(c), () => { _channel = c; Draw(); }))]));
            if (PosPayLink.NeedsContact(_channel))
                page.Children.Add(PosViews.Row([PosViews.Text(_channel == "sms" ? _t.Phone : _t.Email), _contact]));
            page.Children.Add(PosViews.Button(_t.Send, () => SendAsync(order), Till));
        }
        page.Children.Add(PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    private async Task SendAsync(OrderSummary order)
    {
        if (PosPayLink.LocalRefusal(Till.Network.IsOnline(), _channel, _contact.Text) is { } refused)
        {
            _note = refused == "contact" ? _t.ContactInvalid : _t.RefusalText(refused) ?? _t.Error;
            Draw();
            return;
        }
        var url = await Till.Controller.PayLinkOrderUrlAsync(order, Till.Lang) ?? "";
        await CallAsync(order, Till.Controller.PayLinkCreateAsync(order, _channel, _contact.Text, "", Till.Lang, url,
            "pl-" + Guid.NewGuid().ToString("N")));
    }

    /// <summary>The backend's answer: the link as it now stands (kept for the till's facts), or the refusal.</summary>
    private async Task CallAsync(OrderSummary order, Task<PayLinkCall> call)
    {
        switch (await call)
        {
            case PayLinkCall.Ok ok:
                Till.PayLinks[order.OrderId] = ok.View;
                _note = ok.View.EffectiveState(DateTimeOffset.UtcNow) switch
                {
                    "paid" => _t.WaitingPaid,
                    "cancelled" => _t.Cancelled,
                    "expired" => _t.WaitingExpired,
                    _ => ok.View.Channel switch { "email" => _t.SentEmail, "sms" => _t.SentSms, _ => _t.Issued },
                };
                if (ok.View.State == "paid") await Till.Controller.PayLinkPaidAsync(order.OrderId);
                break;
            case PayLinkCall.Refused refused:
                _note = _t.RefusalText(refused.Code) ?? _t.Error + " (" + refused.Code + ")";
                break;
        }
        Draw();
    }
}
