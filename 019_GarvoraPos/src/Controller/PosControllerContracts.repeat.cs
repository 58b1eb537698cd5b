/*
 * Declares the controller's data-source seams: one for the menu (a cached peek and a fetch), one
 * for the inventory index (a read and an age-bounded refresh) and one for per-location view
 * settings (a peek and a fetch). It also declares a ticket-sync channel that is started for a
 * location and an order, stopped, sends deltas and raises a Delta event, plus the KdsDraftMode and
 * SalePhase enums.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Data;

namespace Garvora.Pos.Controller;

public interface IPosMenuSource
{
    CachedMenu PeekMenu(string domainPrefix, string locale);
    Task<CdnMenu> FetchMenuOrNullAsync(string domainPrefix, string locale, CancellationToken ct = default);
}

public interface IPosProductsSource
{
    Task<InventoryIndex> InventoryIndexAsync(CancellationToken ct = default);
    Task<InventoryIndex> RefreshIfOlderThanAsync(TimeSpan maxAge, CancellationToken ct = default);
}

public interface IPosViewSettingsSource
{
    Task<PosViewSettings> PeekAsync(string locationId, CancellationToken ct = default);
    Task<PosViewSettings> FetchAsync(string locationId, CancellationToken ct = default);
}

public interface ITicketSyncChannel
{
    void Start(string locationId, string interestedOrderId);
    void Stop();
    void Send(TicketSyncDelta delta);
    event Action<TicketSyncDelta> Delta;
}

public enum KdsDraftMode { Off, Immediate, Next }
public enum SalePhase { Intent, Paid }

