using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.Design.Sample;

/// <summary>
/// One line of the sample sale set: a priced line with its quantity.
/// </summary>
public sealed record PosDesignSampleLine(string ItemId, string Name, double Quantity, double Price, bool Synthetic = false)
{
    /// <summary>The line amount.</summary>
    public double Total => System.Math.Round(Quantity * Price, 2, System.MidpointRounding.AwayFromZero);
}

/// <summary>One bill's worth of sample lines, tagged with its place and guest count.</summary>
public sealed record PosDesignSampleBill(string Id, int Place, int Guest, IReadOnlyList<PosDesignSampleLine> Lines)
{
    /// <summary>The bill total.</summary>
    public double Total => System.Math.Round(Lines.Sum(l => l.Total), 2, System.MidpointRounding.AwayFromZero);
}

/// <summary>One closed receipt in the sample shift.</summary>
public sealed record PosDesignSampleReceipt(string Id, int Number, string Method, double Total);

/// <summary>
/// A sample online order: its order number, the customer's headcount in <see cref="Guest"/>,
/// and the order items in <see cref="Lines"/>.
/// </summary>
public sealed record PosDesignSampleOnlineOrder(string Id, string Number, int Guest, IReadOnlyList<PosDesignSampleLine> Lines)
{
    /// <summary>The order total.</summary>
    public double Total => System.Math.Round(Lines.Sum(l => l.Total), 2, System.MidpointRounding.AwayFromZero);
}

/// <summary>
/// The sample sale set: a ticket, open bills at places with guest counts,
/// closed shift receipts and an online order.
///
/// <para>Every id carries <see cref="IdPrefix"/>.</para>
/// </summary>
public sealed record PosDesignSampleData(
    string BusinessType,
    PosDesignSampleTerms Terms,
    string Currency,
    IReadOnlyList<PosDesignSampleLine> Ticket,
    IReadOnlyList<PosDesignSampleBill> OpenBills,
    IReadOnlyList<PosDesignSampleReceipt> ShiftReceipts,
    IReadOnlyList<int> Places,
    PosDesignSampleOnlineOrder OnlineOrder)
{
    /// <summary>Every sample id starts with this.</summary>
    public const string IdPrefix = "sample_";

    /// <summary>The ticket total.</summary>
    public double TicketTotal => System.Math.Round(Ticket.Sum(l => l.Total), 2, System.MidpointRounding.AwayFromZero);
}
