using System.Windows;
using Garvora.Orders.Hall;
using Garvora.Pos.Controller;
using Garvora.Pos.Service.Appointments;

namespace Garvora.App.Pos;

/// <summary>
/// A visit's checkout (<see cref="PosAppointmentTexts"/>): today's billable bookings of the location (the hall's
/// reservations, <see cref="PosAppointmentCheckout.TodaysRows"/>); a picked one opens its visit check on the till
/// (<see cref="PosOrderController.OpenVisitAsync"/>: the booked service at the provider's price from the menu and the
/// staff's offerings), or its hosted web checkout opens in the browser.
/// </summary>
internal sealed class PosAppointmentSheet : PosPage
{
    private readonly PosAppointmentTexts _t;
    private string? _note;

    public PosAppointmentSheet(PosMode till) : base(till)
    {
        _t = PosAppointmentTexts.ForLocale(till.Locale);
        Listen(till.Hall.State);
        Draw();
    }

    private IReadOnlyList<Reservation> Bookings => Till.Hall.State.Value.Reservations;

    protected override UIElement Render()
    {
        var items = Till.Controller.Taking.Value.Categories.SelectMany(c => c.Items).ToList();
        var zone = PosAppointmentCheckout.Zone(TimeZoneInfo.Local.Id);
        var rows = PosAppointmentCheckout.TodaysRows(Bookings, DateTimeOffset.UtcNow, zone,
            id => items.FirstOrDefault(i => i.Id == id)?.Name ?? _t.FallbackName, id => id);
        var sheet = PosViews.Column();
        if (_note is { } note) sheet.Children.Add(PosViews.Text(note));
        sheet.Children.Add(PosViews.Text(_t.CheckoutHint));
        foreach (var row in rows)
            sheet.Children.Add(PosViews.Row([
                PosViews.Text($"{PosAppointmentCheckout.Time(row.Start, zone)}  {row.Name}  {row.Service}"),
                PosViews.Button(_t.VisitBanner, () => OpenAsync(row.Id), Till, !row.Done),
                PosViews.Button(_t.NewTab, () => WebCheckoutAsync(row.Id), Till),
            ]));
        sheet.Children.Add(PosViews.Button("Close", () => Till.Show(new PosTakingPage(Till))));
        return sheet;
    }

    /// <summary>The visit's hosted web checkout, in the browser (a visit with an online prepayment is settled there).</summary>
    private async Task WebCheckoutAsync(string reservationId) =>
        Till.OpenWeb(await Till.Controller.VisitWebCheckoutUrlAsync(reservationId, Till.LocationId, Till.AdminWeb, Till.Locale));

    private async Task OpenAsync(string reservationId)
    {
        if (Bookings.FirstOrDefault(r => r.Id == reservationId) is not { } booking)
        {
            _note = _t.VisitNotFound;
            Draw();
            return;
        }
        var items = Till.Controller.Taking.Value.Categories.SelectMany(c => c.Items).ToList();
        var provider = (await Till.Employees(CancellationToken.None)).FirstOrDefault(e => e.Sub == booking.ResourceId);
        var opened = await Till.Controller.OpenVisitAsync(booking, Till.LocationId,
            id => items.FirstOrDefault(i => i.Id == id) is { } item ? new VisitCatalogHit(item.Id, item.Name, item.Price) : null!,
            provider is null ? [] : PosAppointmentCheckout.Offerings(provider), CancellationToken.None);
        if (opened.Outcome == VisitOpenOutcome.Opened)
        {
            Till.Show(new PosTakingPage(Till));
            return;
        }
        if (opened.Outcome == VisitOpenOutcome.DepositOnSite) await WebCheckoutAsync(booking.Id);
        _note = opened.Outcome switch
        {
            VisitOpenOutcome.DepositOnSite => $"{_t.DepositLine}: {opened.DepositMinor / 100d:0.00}",
            VisitOpenOutcome.NotBillable => _t.VisitNotBillable,
            VisitOpenOutcome.AlreadyPaid => _t.VisitAlreadyPaid,
            VisitOpenOutcome.NoLocation => _t.VisitNotFound,
            _ => _t.VisitLoadError,
        };
        Draw();
    }
}
