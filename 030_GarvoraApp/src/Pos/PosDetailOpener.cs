using Garvora.Core.Models;
using Garvora.Orders.State;

namespace Garvora.App.Pos;

/// <summary>
/// Opens an order's detail on the orders monitor once it can be read: a sale just written is stored by the pipeline a
/// moment later, and the monitor drops the miss of an order not stored yet, so the detail is opened again until it
/// holds the order (or another detail is opened, or the detail is closed).
/// </summary>
internal sealed class PosDetailOpener(Func<OrdersMonitorController> monitor)
{
    private const int OpenAttempts = 40, OpenRetryMs = 250;
    private int _opening;

    public void Open(OrderSummary order) => _ = Task.Run(async () =>
    {
        var opening = Interlocked.Increment(ref _opening);
        for (var attempt = 0; attempt < OpenAttempts && opening == Volatile.Read(ref _opening); attempt++)
        {
            monitor().OpenOrder(order);
            while (monitor().Detail.Loading) await Task.Delay(50);
            if (string.Equals(monitor().Detail.Order?.OrderId, order.OrderId, StringComparison.OrdinalIgnoreCase)) return;
            await Task.Delay(OpenRetryMs);
        }
    });

    public void Close()
    {
        Interlocked.Increment(ref _opening);
        monitor().CloseDetail();
    }
}
