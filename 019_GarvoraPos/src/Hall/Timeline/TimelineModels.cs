/*
 * Records that describe a table timeline: each row belongs to one table and holds positioned bars,
 * with hour marks and open orders alongside.
 */
using System.Collections.Generic;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall.Timeline;

public sealed record TimelineTable(string Id, string Name);

/// <summary>
/// PlacedAt is null when the caller leaves it out.
/// </summary>
public sealed record TimelineOpenOrder(string OrderId, string QrCode, string Timestamp, string? PlacedAt = null);

public sealed record TimelineBar
{
    public TimelineBarKind Kind { get; init; }
    public string Id { get; init; } = "";
    public Reservation? Reservation { get; init; }
    public string Status { get; init; } = "";
    public long StartMs { get; init; }
    public long EndMs { get; init; }
    public double Left { get; init; }
    public double Width { get; init; }
    public bool ClippedStart { get; init; }
    public bool ClippedEnd { get; init; }
    public bool Conflict { get; init; }
    public bool Ongoing { get; init; }
    /// <summary>
    /// Lane alone has a plain setter, so it can be assigned after the bar is built, while every
    /// other member is init-only.
    /// </summary>
    public int Lane { get; set; }
}

public sealed record TimelineRow(string TableId, string Name, IReadOnlyList<TimelineBar> Bars, int Lanes, bool BusyNow);

public sealed record TimelineHour(long Ms, double At, string Label);
