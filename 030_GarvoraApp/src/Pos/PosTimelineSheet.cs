/*
 * Shows one venue day of tables as a timeline and books a reservation on a chosen table. The page
 * listens to the hall state, so any change to it redraws. Each render builds the timeline for _day
 * in the venue's zone from the hall's table codes and reservations, plus the till's open orders at
 * this location. Tapping a table row selects that table. Book turns the form fields into a draft,
 * checks it against the hall's reservations, and only then asks the hall controller to create it.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Hall.Timeline;

namespace Garvora.App.Pos;

/// <summary>
/// The day's tables as a timeline (<see cref="ReservationTimeline.Build"/>: each table's reservations and seatings),
/// a day back or on, and a table booked at a time (<see cref="TimelineBooking"/>: table, start, length, party, name,
/// phone — checked by <see cref="TimelineBooking.Validate"/>, then made by
/// <see cref="Garvora.Pos.Hall.HallPanelController.CreateReservationAsync"/>).
/// </summary>
internal sealed class PosTimelineSheet : PosPage
{
    private readonly TextBox _time = PosWaitlistSheet.Field("19:00"), _minutes = PosWaitlistSheet.Field("90"),
        _party = PosWaitlistSheet.Field("2"), _name = PosWaitlistSheet.Field(), _phone = PosWaitlistSheet.Field();
    private readonly PosHallTimelineTexts _t = PosHallTimelineTexts.ForLocale("en");
    /// <summary>
    /// This is the location's zone when the till has a location, and the machine's local zone
    /// otherwise. The day, every clock shown and the booking's start all go through it.
    /// </summary>
    private readonly TimeZoneInfo _zone;
    private string _day;
    private TimelineTable? _table;
    private string? _result;

    public PosTimelineSheet(PosMode till) : base(till)
    {
        _zone = till.TillLocation is { } loc ? ReservationTimeline.ZoneOf(loc) : TimeZoneInfo.Local;
        // Today is taken in the venue's zone, not in UTC.
        _day = ReservationTimeline.Today(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _zone);
        Listen(till.Hall.State);
        Draw();
    }

    protected override UIElement Render()
    {
        var hall = Till.Hall.State.Value;
        var tables = ReservationTimeline.TablesOf(hall.TableCodes);
        var model = ReservationTimeline.Build(new ReservationTimelineInput(_day, _zone, tables, hall.Reservations,
            ReservationTimeline.OpenOrdersOf(Till.Monitor.Orders.Orders, Till.LocationId), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        var page = PosViews.Column(PosViews.Text(_t.Timeline), PosViews.Row([
            PosViews.Button(_t.PrevDay, () => { _day = ReservationTimeline.ShiftDay(_day, -1); Draw(); }),
            PosViews.Text($"{model.Day}  " + PosHallTimelineTexts.Fill(_t.Count, "n", model.ReservationCount.ToString())),
            PosViews.Button(_t.NextDay, () => { _day = ReservationTimeline.ShiftDay(_day, 1); Draw(); }),
        ]));
        if (tables.Count == 0) page.Children.Add(PosViews.Text(_t.NoTables));
        if (hall.Error is { } error) page.Children.Add(PosViews.Text(error));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        // The tick marks the row whose id matches _table. Tapping a row looks its table up in the
        // same list the rows were built from.
        foreach (var row in model.Rows)
            page.Children.Add(PosViews.Row([
                PosViews.Button((_table?.Id == row.TableId ? "✓ " : "") + row.Name + (row.BusyNow ? $" ({_t.BusyNow})" : ""),
                    () => { _table = tables.First(t => t.Id == row.TableId); Draw(); }),
                .. row.Bars.Select(b => (UIElement)PosViews.Text(
                    $"{ReservationTimeline.Clock(b.StartMs, _zone)}–{ReservationTimeline.Clock(b.EndMs, _zone)} " +
                    $"{(b.Kind == TimelineBarKind.Seating ? _t.Seating : b.Reservation?.Name)}{(b.Conflict ? $" ({_t.Conflict})" : "")}")),
            ]));
        page.Children.Add(PosWaitlistSheet.Labelled("Time", _time));
        page.Children.Add(PosWaitlistSheet.Labelled("Minutes", _minutes));
        page.Children.Add(PosWaitlistSheet.Labelled("Guests", _party));
        page.Children.Add(PosWaitlistSheet.Labelled("Name", _name));
        page.Children.Add(PosWaitlistSheet.Labelled("Phone", _phone));
        page.Children.Add(PosViews.Row([
            PosViews.Button("Book", BookAsync, Till, !hall.CreatingReservation),
            PosViews.Button("Close", () => Till.Show(new PosTakingPage(Till))),
        ]));
        return page;
    }

    private async Task BookAsync()
    {
        // A time that can't be parsed falls back to 19:00 instead of failing. Minutes or a party
        // that can't be parsed become 0, and Validate judges the result.
        var at = TimeOnly.TryParse(_time.Text, out var t) ? t : new TimeOnly(19, 0);
        // With no table chosen, the draft carries an empty id and an empty name.
        var draft = new TimelineDraft(_table?.Id ?? "", _table?.Name ?? "",
            ReservationTimeline.VenueLocalToUtc(_day, at.Hour, at.Minute, _zone),
            int.TryParse(_minutes.Text, out var m) ? m : 0, int.TryParse(_party.Text, out var p) ? p : 0, _name.Text, _phone.Text);
        var why = TimelineBooking.Validate(draft, Till.Hall.State.Value.Reservations);
        // An overlap gets its own warning and stops the booking like any other error. Only None
        // reaches CreateReservationAsync. A null result there leaves no message, so only
        // hall.Error, if it is set, shows on the redraw.
        _result = why == TimelineDraftError.Overlap ? _t.OverlapWarning
            : why != TimelineDraftError.None ? "Give the guest's name, 1–50 guests and 30–600 minutes."

            : await Till.Hall.CreateReservationAsync(TimelineBooking.Input(draft)) is { } made ? $"Booked: {made.Name} {made.Start}" : null;
        Draw();
    }
}
