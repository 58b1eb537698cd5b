/*
 * Immutable input for posting a room charge to a folio, with required room, amount, currency and
 * items, and optional hotel name and order number.
 */
using System.Collections.Generic;
using Garvora.Pos.Core;

namespace Garvora.Pos.Hotel
{
    /// <summary>
    /// Input za hotel room charge podnošenje.
    /// </summary>
    public sealed record RoomChargeSlipInput(
        PosFolio Folio,
        string RoomLabel,
        double Amount,
        string Currency,
        IReadOnlyList<RoomChargeSlipItem> Items)
    {
        public string? HotelName { get; init; }
        public string? OrderNumber { get; init; }
    }
}
