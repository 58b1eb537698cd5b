/*
 * Shows the location's tables, today's reservations and the open waitlist entries, and redraws
 * whenever either controller's state changes. The constructor subscribes to both states, opens the
 * waitlist only when the till has a location, and draws. Render reads one snapshot of each state
 * per draw. A table tap opens the table's existing order or starts a new one and then moves to the
 * taking page. Reservation and waitlist buttons call straight into their controllers and are
 * disabled while that entry is busy.
 */
using System.Windows;
using Garvora.Pos.Hall;
using Garvora.Pos.Hall.Waitlist;
using Garvora.Pos.Host;

namespace Garvora.App.Pos;

/// <summary>
/// The hall page over <see cref="HallPanelController.State"/> and <see cref="WaitlistController.State"/>: the
/// location's tables (a tap starts or opens the table's order), today's reservations with their seat, no-show and
/// cancel, and the waitlist with invite, no-show and remove.
/// </summary>
internal sealed class PosHallPage : PosPage
{
    /// <summary>
    /// Always the English set; it is used only for the two waitlist error lines.
    /// </summary>
    private readonly WaitlistTexts _t = WaitlistTexts.ForLocale("en");

    public PosHallPage(PosMode till) : base(till)
    {
        // Listen ties the page's redraw to changes in each of the two states.
        Listen(till.Hall.State);
        Listen(till.Waitlist.State);
        // An empty location id skips opening the waitlist, and the section then shows whatever
        // state the controller already holds.
        if (till.LocationId != "") _ = till.Waitlist.OpenAsync(till.LocationId);
        Draw();
    }

    protected override UIElement Render()
    {
        var hall = Till.Hall.State.Value;
        var wait = Till.Waitlist.State.Value;
        var page = PosViews.Column();
        // Loading, error, load failure and message are checked independently, so several of these
        // lines can show at once.
        if (hall.Loading) page.Children.Add(PosViews.Text("Loading the hall…"));
        if (hall.Error is { } error) page.Children.Add(PosViews.Text(error));
        if (hall.LoadFailed) page.Children.Add(PosViews.Text("The hall could not be loaded."));
        if (hall.Message is { } message) page.Children.Add(PosViews.Text(message));

        page.Children.Add(PosViews.Text("Tables"));
        // Open orders are computed once per draw for this location and shared by every table
        // button.
        var open = HallPanelLogic.OpenOrders(Till.Monitor.Orders.Orders, Till.LocationId);
        page.Children.Add(PosViews.Row(hall.TableCodes.Select(code => (UIElement)PosViews.Button(code.Name, () =>
        {
            // A table's order is found by the order's QrCode equal to the table code's id.
            var order = open.FirstOrDefault(o => o.QrCode == code.Id);
            // Both calls return a bool. True moves to the taking page; false keeps the hall and
            // calls FlashPaymentFirst.
            if (order is not null
                    ? Till.Taking.OpenOrder(order)
                    : Till.Taking.StartOrderAt(TakingHost.TableFor(code.Id, hall.TableCodes, Till.LocationId, code.Name), Till.LocationId))
                Till.Show(new PosTakingPage(Till));
            else Till.FlashPaymentFirst();
        }))));

        page.Children.Add(PosViews.Text("Reservations"));
        foreach (var r in hall.Reservations)
        {
            // A reservation with a request in flight has all three of its buttons disabled, so no
            // second action is sent for it meanwhile.
            var busy = hall.BusyReservationIds.Contains(r.Id);
            page.Children.Add(PosViews.Row([
                PosViews.Text($"{r.Start}  {r.Name}  ×{r.PartySize}  {r.TableLabel}  {r.Status}"),
                PosViews.Button("Seat", () => Till.Hall.SeatReservationAsync(r), Till, !busy),
                PosViews.Button("No-show", () => Till.Hall.NoShowReservationAsync(r), Till, !busy),
                PosViews.Button("Cancel", () => Till.Hall.CancelReservationAsync(r), Till, !busy),
            ]));
        }

        // The offline suffix follows the controller's Online flag at draw time.
        page.Children.Add(PosViews.Text($"Waitlist{(Till.Waitlist.Online ? "" : " (offline)")}"));
        if (wait.LoadFailed) page.Children.Add(PosViews.Text("The waitlist could not be loaded."));
        // None counts as no error. NameRequired has its own text, and every other error shows the
        // save error.
        if (wait.Error is { } waitError && waitError != WaitlistError.None)
            page.Children.Add(PosViews.Text(waitError == WaitlistError.NameRequired ? _t.NameRequired : _t.SaveError));
        // Only entries without ClosedAt are listed.
        foreach (var e in wait.File.Entries.Where(e => e.ClosedAt is null))
        {
            // Every entry's buttons are also disabled when the controller cannot write, not only
            // those of busy entries.
            var busy = wait.BusyIds.Contains(e.Id) || !Till.Waitlist.CanWrite;
            page.Children.Add(PosViews.Row([
                PosViews.Text($"#{e.TicketNo}  {e.Name}  ×{e.PartySize}  {e.Status}"),
                PosViews.Button("Invite", () => Till.Waitlist.InviteAsync(e), Till, !busy),
                PosViews.Button("No-show", () => Till.Waitlist.NoShowAsync(e), Till, !busy),
                PosViews.Button("Remove", () => Till.Waitlist.RemoveAsync(e), Till, !busy),
            ]));
        }
        // The column sits in a scroll viewer, so long reservation and waitlist lists can scroll.
        return new System.Windows.Controls.ScrollViewer { Content = page };
    }
}
