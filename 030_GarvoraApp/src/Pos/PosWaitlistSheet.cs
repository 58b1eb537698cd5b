/*
 * Gives the till the waitlist's add and seat actions and a status control for each table. The page
 * redraws on changes to both the waitlist state and the hall state. Render has two modes. While
 * _seating holds a guest, it shows only the free tables to seat them at. Otherwise it lists the
 * open entries, the add form, and every table with one button per mark status. The timeline sheet
 * also uses Field and Labelled.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Catalog;
using Garvora.Pos.Hall;
using Garvora.Pos.Hall.Waitlist;

namespace Garvora.App.Pos;

/// <summary>
/// The waitlist's operator inputs the hall page has not: a guest added (<see cref="WaitlistController.AddAsync"/>:
/// name, party, phone) and a waiting guest seated at a free table (<see cref="WaitlistController.SeatAsync"/>); and a
/// table marked cleaning, closed or free (<see cref="HallPanelController.MarkTableAsync"/>).
/// </summary>
internal sealed class PosWaitlistSheet : PosPage
{
    private readonly WaitlistTexts _t = WaitlistTexts.ForLocale("en");
    private readonly TextBox _name = Field(), _party = Field("2"), _phone = Field();
    private WaitlistEntry? _seating;
    private string? _result;

    public PosWaitlistSheet(PosMode till) : base(till)
    {
        Listen(till.Waitlist.State);
        Listen(till.Hall.State);
        // The open runs without being awaited, so the constructor draws at once. An empty location
        // id skips the open.
        if (till.LocationId != "") _ = till.Waitlist.OpenAsync(till.LocationId);
        Draw();
    }

    internal static TextBox Field(string text = "") => new() { Text = text, MinWidth = 160, Margin = new Thickness(4) };

    internal static UIElement Labelled(string label, TextBox box) => PosViews.Row([PosViews.Text(label), box]);

    /// <summary>
    /// Party text that can't be parsed becomes 0 instead of throwing.
    /// </summary>
    private int Party => int.TryParse(_party.Text, out var n) ? n : 0;

    protected override UIElement Render()
    {
        var wait = Till.Waitlist.State.Value;
        var hall = Till.Hall.State.Value;
        var page = PosViews.Column(PosViews.Text(_t.Title));
        if (wait.Error is { } e && e != WaitlistError.None)
            page.Children.Add(PosViews.Text(e == WaitlistError.NameRequired ? _t.NameRequired : _t.SaveError));
        if (hall.Error is { } hallError) page.Children.Add(PosViews.Text(hallError));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));

        if (_seating is { } entry)
        {
            page.Children.Add(PosViews.Text($"{_t.SeatTitle}: {entry.Name} ×{entry.PartySize}"));
            // Free tables are recomputed on every draw from the floorplan, active orders,
            // reservations, table codes and status marks, at the current time.
            var free = WaitlistLogic.FreeTables(hall.Floorplan, OmniOrders.ActiveOrders(Till.Monitor.Orders.Orders),
                hall.Reservations, hall.TableCodes, hall.TableStatusDoc, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (free.Count == 0) page.Children.Add(PosViews.Text(_t.NoFreeTables));
            page.Children.Add(PosViews.Row(free.Select(table => (UIElement)PosViews.Button($"{table.Label} ({table.Seats} {_t.SeatsShort})",
                async () =>
                {
                    // Seating mode is cleared before the await, so the next draw returns to the
                    // list whatever SeatAsync returns.
                    _seating = null;
                    _result = await Till.Waitlist.SeatAsync(entry, table) is { } seated ? $"{_t.SeatedToast}: {seated.Label}" : null;
                    Draw();
                }, Till))));
            page.Children.Add(PosViews.Button(_t.FormCancel, () => { _seating = null; Draw(); }));
            return page;
        }

        // Only entries without ClosedAt are shown. Seat is disabled when the waitlist can't be
        // written or when that entry is busy.
        foreach (var w in wait.File.Entries.Where(w => w.ClosedAt is null))
            page.Children.Add(PosViews.Row([
                PosViews.Text($"#{w.TicketNo}  {w.Name}  ×{w.PartySize}  {w.Phone}  {w.Status}"),
                PosViews.Button(_t.ActSeat, () => { _seating = w; Draw(); }, Till.Waitlist.CanWrite && !wait.BusyIds.Contains(w.Id)),
            ]));
        page.Children.Add(Labelled(_t.FName, _name));
        page.Children.Add(Labelled(_t.FParty, _party));
        page.Children.Add(Labelled(_t.FPhone, _phone));
        page.Children.Add(PosViews.Button(_t.AddBtn, async () =>
        {
            // The name and phone fields clear only when AddAsync reports success; a failure keeps
            // the typed text.
            if (await Till.Waitlist.AddAsync(Till.Waitlist.NewDraft() with { Name = _name.Text, PartySize = Party, Phone = _phone.Text }))
                _name.Text = _phone.Text = "";
        }, Till, !wait.Adding));

        page.Children.Add(PosViews.Text("Tables"));
        foreach (var code in hall.TableCodes)
            page.Children.Add(PosViews.Row([
                PosViews.Text(code.Name + (hall.TableStatusDoc.Marks.TryGetValue(code.Id, out var mark) ? $"  ({mark.Status})" : "")),
                .. Enum.GetValues<TableMarkStatus>().Select(status => (UIElement)PosViews.Button(status.ToString(),
                    () => Till.Hall.MarkTableAsync(code.Id, status, null), Till, !hall.MarkingCodeIds.Contains(code.Id))),
            ]));
        page.Children.Add(PosViews.Button(_t.FormCancel, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }
}
