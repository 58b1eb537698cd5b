namespace Garvora.Core.Models;

using System.Collections.Generic;

/// <summary>Per ARB-11: typed order summary (replaces Map<string, unknown>).
/// Web/Android read .orderId etc.</summary>
public sealed record OrderSummary(
    string OrderId,
    int OrderNumber,
    string LocationId,
    string Status,
    double TotalAmount,
    double UnconfirmedAmount,
    string SessionStart,
    string UpdatedAt,
    string QrCode,
    string QrCodeName,
    int ItemsCount,
    bool WaiterCallActive,
    IReadOnlyList<ItemIdRef> ItemIds,
    string InterfaceLanguage,
    // ARB-34 (I34): the remaining mirrored order fields — previously the gateway's
    // active-orders fallback dropped these when it rebuilt summaries from KV, so a
    // degraded response showed wrong service type / customer / totals. Optional
    // (null = absent in KV), mirroring how `voidReason` is a restaurant-log field, not type.
    string OrderType = null,
    string CustomerName = null,
    string PaymentMethod = null,
    double TipAmount = 0,   // I41: the customer's tip — feeds the staff TPV outbox
    string WaiterSub = null, string WaiterName = null,   // I41: assigned waiter (WaiterAuth)
    string PaymentStatus = null, string ScheduledFor = null,
    // I53 #2 (ARB-45): order channel ('qr' | 'takeaway' | 'delivery') for attribution.
    string Source = null,
    // I54 (ARB-46): "handed over" — meals placed and orders completed without a "payment done"
    // tick. Drives the amber state VALUE so reporting stops conflating payment mode (TPV vs
    // staff) with the state colour. The TPV outbox still rings off payment_method.
    bool HandedOver = false,
    // ARB-97: the order's diner count ("4 cubiertos"). The staff app supplies it when it
    // opens or population-updates a table order, so the order view shows how many seats are
    // dining even BEFORE the diner opens the customer screen (which is what previously set
    // it). Drives the order-view header. KV-only: the d1.js order mirror doesn't model it.
    int? Guests = null,
    // #9: the dispensing chit's ownership marker (who holds it + hand-back state), carried
    // UNMIRRORED — d1.js's mirror projection writes a whitelist, so anything d1.js needs to
    // know must be served KV-first like ForKitchen (same rule Guests/Sentry Drain-2 follow).
    CustodyMarker Custody = null,
    // ARB-149/150 (#2): the named running tab (null = unnamed cuenta abierta) and the chit
    // being held at the pass ("Marchar platos": course 1-indexed, HeldSince its ISO time —
    // keep the sweep's timestamp format, the kitchen app's timer parses it). KV-only (ARB-45).
    string TabName = null,
    int? HeldCourse = null, string HeldSince = null);
