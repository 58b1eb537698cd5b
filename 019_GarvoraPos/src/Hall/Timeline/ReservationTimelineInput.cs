using Garvora.Orders.Hall;
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Hall.Timeline;

/// <summary>Bundled input for the reservation timeline: day bounds plus the table list to draw as
/// lanes and the data to overlay (reservations, open orders). <see cref="StartHour"/>/<see cref="EndHour"/>
/// are the display bounds in the venue's local 24-hour clock (defaults 10:00–24:00).</summary>
public sealed record ReservationTimelineInput(string Day, TimeZoneInfo Zone, IReadOnlyList<TimelineTable> Tables,
    IReadOnlyList<Reservation> Reservations, IReadOnlyList<TimelineOpenOrder> OpenOrders, long NowMs, int StartHour = 10, int EndHour = 24);
