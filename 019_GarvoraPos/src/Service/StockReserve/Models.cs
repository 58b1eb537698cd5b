/*
 * Positional records that carry stock reservation data: existing holds, a blocked request with its
 * stock figures, linking ids, per-location quantities, product availability and draft input.
 */
using System.Collections.Generic;
namespace Garvora.Pos.Service.StockReserve;

/// <summary>An existing hold on a variant.</summary>
public sealed record PosReserveHold(string Id, string Kind, double Qty,
    string CustomerName, string Until, string ExpiresAt);

/// <summary>
/// Pairs the requested quantity with the variant's stock, reserved and available figures and the
/// existing holds on it.
/// </summary>
public sealed record PosReserveBlocked(string Sku, string ItemId, string VariantId,
    double Requested, double Stock, double Reserved, double Available,
    IReadOnlyList<PosReserveHold> Holds);

/// <summary>Just the linking ids.</summary>
public sealed record PosReserveLink(string ReservationId, string AtLocationId,
    string Sku, string CustomerName);

/// <summary>
/// One location's quantity and reserved amount, as listed in PosProductAvailability.Locations.
/// </summary>
public sealed record PosLocationQty(string LocationId, string LocationName,
    double Qty, double Reserved);

/// <summary>
/// Groups a product's per-location quantities under its id, name, unit and Tracked flag.
/// </summary>
public sealed record PosProductAvailability(string ProductId, string Name, string Unit,
    bool Tracked, IReadOnlyList<PosLocationQty> Locations);

/// <summary>The selection/input state of an ongoing reservation.</summary>
public sealed record PosReserveDraft(string AtLocationId, double Quantity,
    string CustomerName, string Until);
