/*
 * Opens on the taking ticket's last line and draws at once; LoadAsync then fills the stock and the
 * reservations held here, and redraws. Render only reads those fields, showing loading or hint
 * texts until they arrive. Reserving, handing over and releasing each call the StockReserve client
 * or the controller. After that they either reload or leave for the taking page. Every message
 * goes to the single _note line.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Taking;
using Garvora.Pos.Service.StockReserve;

namespace Garvora.App.Pos;

/// <summary>
/// Stock reservations (<see cref="PosStockReserveClient"/>, <see cref="PosStockReserveTexts"/>): for the network stock,
/// the ticket's last line's stock across the locations (<see cref="PosStockReserveClient.AvailabilityAsync"/>); the
/// line is put aside here for a customer (quantity, name, days, checked by <see cref="PosStockReserve.Validate"/>
/// against what can be reserved); the
/// reservations waiting here are listed, each added to the ticket (<c>AddReservedLineAsync</c>, linked on the
/// <see cref="PosStockReserveGuard"/> so the sale fulfils it) or released.
/// </summary>
internal sealed class PosStockReserveSheet : PosPage
{
    private readonly PosStockReserveTexts _t;
    /// <summary>
    /// Taken once in the constructor. Later ticket changes do not update it.
    /// </summary>
    private readonly TicketLine? _line;
    private readonly TextBox _qty = new() { MinWidth = 60, Margin = new Thickness(4), Text = "1" };
    private readonly TextBox _name = new() { MinWidth = 180, Margin = new Thickness(4) };
    private readonly TextBox _days = new() { MinWidth = 60, Margin = new Thickness(4), Text = PosStockReserve.DefaultDays.ToString() };
    private readonly bool _network;
    /// <summary>
    /// Null until the first load. ListEmpty shows only for a loaded empty list, not while loading.
    /// </summary>
    private IReadOnlyList<PosReservation>? _here;
    /// <summary>
    /// Loaded only in network mode, so outside it Available is null. Available sums each location's
    /// available quantity, e.g. 2 and 3 give 5.
    /// </summary>
    private PosProductAvailability? _stock;
    private string? _note;

    public PosStockReserveSheet(PosMode till, bool network = false) : base(till)
    {
        _t = PosStockReserveTexts.ForLocale(till.Locale);
        _line = till.Controller.Taking.Value.Lines.LastOrDefault();
        _network = network;
        Draw();
        // Not awaited, so the sheet shows before the data arrives. LoadAsync catches its own
        // failures and redraws.
        _ = LoadAsync();
    }

    /// <summary>What can be reserved of the line's product over the locations; null when its stock is not known.</summary>
    private double? Available => _stock is { Tracked: true } s ? s.Locations.Sum(PosStockReserve.AvailableQty) : null;

    private static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    private async Task LoadAsync()
    {
        try
        {
            var owner = await Till.OwnerIdAsync();
            // Availability is asked for only in network mode with a line. Otherwise _stock stays
            // null.
            if (_network && _line is not null) _stock = await Till.StockReserve.Client.AvailabilityAsync(owner, _line.ItemId);
            var all = await Till.StockReserve.Client.ListAsync(owner, Till.LocationId);
            // Of the grouped reservations, only the ones for this location are kept.
            _here = PosStockReserve.Group(all, Till.LocationId).Here;
        }
        catch (Exception ex) { _note = PosStockReserveClient.IsUnavailable(ex) ? _t.Unavailable : _t.LoadError; }
        Draw();
    }

    protected override UIElement Render()
    {
        var sheet = PosViews.Column();
        if (_note is { } note) sheet.Children.Add(PosViews.Text(note));
        if (_network)
        {
            sheet.Children.Add(PosViews.Text(_t.TitleStock));
            // In network mode without a line, no stock is ever loaded, so the no-line hint stays.
            if (_stock is not { } stock) sheet.Children.Add(PosViews.Text(_line is null ? _t.HintNoLine : _t.Loading));
            else if (!stock.Tracked) sheet.Children.Add(PosViews.Text(_t.Untracked));
            else if (Available is 0) sheet.Children.Add(PosViews.Text(_t.Nowhere));
            // An empty location name shows as this place's word.
            foreach (var at in _stock?.Locations ?? [])
                sheet.Children.Add(PosViews.Text($"{(at.LocationName is { Length: > 0 } n ? n : _t.Here)}: {_t.ColStock} {at.Qty:0.##} · "
                    + $"{_t.ColReserved} {at.Reserved:0.##} · {_t.ColAvailable} {PosStockReserve.AvailableQty(at):0.##}"));
        }
        sheet.Children.Add(PosViews.Text(_t.TitleReserve));
        if (_line is null) sheet.Children.Add(PosViews.Text(_t.HintNoLine));
        else
        {
            sheet.Children.Add(PosViews.Text(_line.Name));
            sheet.Children.Add(PosViews.Row([PosViews.Text(_t.Quantity), _qty, PosViews.Text(_t.CustomerName), _name,
                PosViews.Text(_t.Until), _days]));
            sheet.Children.Add(PosViews.Button(_t.Submit, () => ReserveAsync(_line), Till));
        }

        sheet.Children.Add(PosViews.Text(_t.GroupHere));
        if (_here is { Count: 0 }) sheet.Children.Add(PosViews.Text(_t.ListEmpty));
        // HandOver is passed a false condition for a reservation already linked to the ticket, so
        // it is not offered twice.
        foreach (var r in _here ?? [])
            sheet.Children.Add(PosViews.Row([
                PosViews.Text($"{r.ItemName} × {r.Qty:0.##} · {r.CustomerName} · {r.Until}"),
                PosViews.Button(_t.HandOver, () => TakeAsync(r), Till, !Till.StockReserve.IsLinked(r.Id)),
                PosViews.Button(_t.Release, () => ReleaseAsync(r), Till),
            ]));
        sheet.Children.Add(PosViews.Row([
            PosViews.Button(_t.Refresh, LoadAsync, Till),
            PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))),
        ]));
        return sheet;
    }

    private async Task ReserveAsync(TicketLine line)
    {
        var qty = PosStockReserve.ParseQty(_qty.Text);
        // Days that are not an integer leave the date empty for Validate to judge. "7" gives today
        // plus seven days.
        var until = int.TryParse(_days.Text.Trim(), out var days) ? PosStockReserve.AddDaysIso(Today, days) : "";
        // Validate gets Available, which is null outside network mode. An error code not matched
        // below falls back to the general date error.
        var error = PosStockReserve.Validate(new PosReserveDraft(Till.LocationId, qty, _name.Text, until), Today, Available);
        if (error is null)
        {
            // The reservation id is made here, and the customer name is trimmed.
            var made = await Till.StockReserve.Client.ReserveAsync(new PosReserveInput(await Till.OwnerIdAsync(), Till.LocationId,
                PosStockReserve.NewReservationId(), null, line.ItemId, line.VariantId, line.Name, qty, _name.Text.Trim(), null, until,
                null, false, Till.Me.Name));
            // Success fills name, date and place in the toast. Otherwise: untracked, then short
            // stock with the quantity left (e.g. 1.5 shows "1.5"), then a save error.
            _note = made.Reserved ? _t.ReservedToast.Replace("{name}", _name.Text.Trim()).Replace("{date}", until)
                    .Replace("{place}", Till.TillLocation?.DisplayName ?? _t.Here)
                : !made.Tracked ? _t.ErrUntracked
                : made.Available is { } left ? _t.ErrShort.Replace("{qty}", left.ToString("0.##")) : _t.ErrSave;
            // Reloads only after success, so the new reservation appears. The toast stays unless
            // the reload fails.
            if (made.Reserved) await LoadAsync();
        }
        else _note = error switch
        {
            PosReserveDraftError.QtyInvalid => _t.ErrQty,
            PosReserveDraftError.QtyTooMuch => _t.ErrQtyTooMuch,
            PosReserveDraftError.NameRequired => _t.ErrName,
            PosReserveDraftError.UntilPast => _t.ErrUntilPast,
            PosReserveDraftError.UntilTooFar => _t.ErrUntilFar,
            PosReserveDraftError.LocationRequired => _t.ErrPlace,
            _ => _t.ErrUntil,
        };
        Draw();
    }

    /// <summary>The reserved unit goes on the ticket; the guard keeps the link so paying the ticket fulfils it.</summary>
    private async Task TakeAsync(PosReservation r)
    {
        // The link is recorded only when the controller added the line. It carries the
        // reservation's id, location, line SKU and customer.
        if (await Till.Controller.AddReservedLineAsync(r.ItemId, r.VariantId, r.Qty))
        {
            Till.StockReserve.Link(new PosReserveLink(r.Id, r.AtLocationId, PosStockReserve.LineSku(r.ItemId, r.VariantId), r.CustomerName));
            Till.Show(new PosTakingPage(Till));
        }
        else
        {
            _note = _t.HandOverFailed;
            Draw();
        }
    }

    private async Task ReleaseAsync(PosReservation r)
    {
        // Releases through the reserving location, then reloads. The released toast stays unless
        // loading fails.
        await Till.StockReserve.Client.ActionAsync(await Till.OwnerIdAsync(), Till.LocationId, r.Id, r.AtLocationId, "release");
        _note = _t.ReleasedToast;
        await LoadAsync();
    }
}
