using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.KitchenPaper;
using Garvora.Orders.Pay;
using Garvora.Orders.State;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.App.Pos;

/// <summary>
/// "Send to kitchen" with its paper: the ticket is submitted (<see cref="PosOrderController.SubmitTicketAsync"/>), then
/// each live station of the location whose printer the till prints for (<see cref="KitchenStationPrinter.PosPrints"/>,
/// from the owner's kitchen setup) gets its slice of the order printed by 026's <see cref="KitchenPrintFlow"/>: the
/// claim is the order's <c>kitchenPrintOp</c> signal, the ticket goes over the hardware relay
/// (<see cref="SignalKitchenPrintIo"/>). An order sent from the orders page prints the same way. What this till printed
/// is kept in its <see cref="KitchenPrintLedger"/>.
/// </summary>
internal sealed class PosKitchenPrints(PosOrderController controller, OrdersMonitorController monitor, IHardwareCommands relay,
    Func<CancellationToken, Task<string?>> kitchenSetup, string screenId)
{
    private readonly KitchenPrintLedger _ledger = new();

    /// <summary>Submits the ticket; the prints of the order it made run on as <c>Printed</c> (each station's outcome).</summary>
    public async Task<(SubmitResult Sent, Task<IReadOnlyList<string>> Printed)> SendAsync(CancellationToken ct = default)
    {
        var t = controller.Taking.Value;
        var number = t.TargetOrder?.OrderNumber;
        var lines = Lines([.. t.SentLines, .. t.Lines], t.Categories);
        var sent = await controller.SubmitTicketAsync(ct);
        if (sent.OrderId is not { } orderId || sent.Offline || t.Location is not { } loc)
            return (sent, Task.FromResult<IReadOnlyList<string>>([]));
        return (sent, PrintAsync(loc.Id, orderId, NumberOf(number, orderId), lines, ct));
    }

    /// <summary>The orders page's "To kitchen": the monitor sends the order, then its lines print as a send from the
    /// ticket prints them; nothing prints for an order the send left unsent or whose details could not be read.</summary>
    public async Task<IReadOnlyList<string>> SendOrderAsync(OrderSummary o, CancellationToken ct = default)
    {
        await monitor.SendToKitchenAsync(o);
        if (monitor.Orders.Orders.FirstOrDefault(x => x.OrderId == o.OrderId)?.Status != "in_progress"
            || await controller.FetchCanonAsync(o, ct) is not { } file) return [];
        return await PrintAsync(o.LocationId, o.OrderId, NumberOf(o.OrderNumber, o.OrderId),
            Lines(Ticket.FromOrder(file), controller.Taking.Value.Categories), ct);
    }

    /// <summary>The number a kitchen ticket shows: the order's number, else its id's last four characters.</summary>
    private static string NumberOf(int? number, string orderId) =>
        number is > 0 ? number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : orderId[^4..];

    /// <summary>The order's lines printed at each station the till prints for; the outcome word of each.</summary>
    public async Task<IReadOnlyList<string>> PrintAsync(string locationId, string orderId, string orderNumber,
        IReadOnlyList<KitchenTicketLine> lines, CancellationToken ct = default)
    {
        var setup = KitchenStations.ParseSettings(await kitchenSetup(ct));
        var now = DateTimeOffset.UtcNow;
        var activity = KitchenStations.Activity(setup.Stations, setup.StationSets, locationId, now.LocalDateTime);
        var outcomes = new List<string>();
        foreach (var station in activity.Active)
        {
            if (KitchenStations.PosPrinter(setup.StationPrinters, station.Id, locationId, now.ToUnixTimeMilliseconds()) is not { } printer)
                continue;
            var slice = KitchenStations.PrintLines(station, setup.Stations, activity, lines);
            if (slice.Count == 0) continue;
            var run = new KitchenPrintRun(orderId, station.Id, slice,
                new KitchenTicketData { StationName = station.Name, OrderNumber = orderNumber, Width = printer.Width,
                    PrintedAt = now.ToLocalTime().ToString("HH:mm") },
                _ledger, new KitchenPrintTarget(DeviceId: printer.DeviceId, BackupDeviceId: printer.BackupDeviceId is { Length: > 0 } b ? b : null),
                screenId);
            outcomes.Add(await KitchenPrintFlow.RunAsync(run, new SignalKitchenPrintIo(monitor.Actions, monitor.OrdersRepository,
                relay, monitor.OrderFolder(locationId), orderId, locationId), ct));
        }
        return outcomes;
    }

    /// <summary>The ticket's lines as the kitchen prints them (<see cref="KitchenCanonLines"/>), each with its menu
    /// category for the station routing.</summary>
    private static List<KitchenTicketLine> Lines(IEnumerable<TicketLine> lines, IReadOnlyList<CdnCategory> categories) =>
        KitchenCanonLines.From([.. lines.Select(l => new KitchenCanonItem
        {
            LineId = l.LineId, ItemName = l.Name, Quantity = l.Quantity, WorkflowStatus = l.WorkflowStatus, Held = l.Held,
            OptionNames = l.ModifierOptionNames(), WeightGramsActual = l.SoldByWeight ? l.Quantity * 1000 : null, Note = l.Note,
            GuestNo = l.GuestNo, Course = l.Course, ParentLineId = l.ParentLineId,
            CategoryId = categories.FirstOrDefault(c => c.Items.Any(i => i.Id == l.ItemId))?.Id,
        })], "en");
}
