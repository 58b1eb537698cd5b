/*
 * Immutable records holding what a room charge slip shows: room, item lines, amount and an already
 * formatted time string, plus optional hotel, guest, order, currency and time zone set by
 * initializer.
 */
using System;
using System.Collections.Generic;
using Garvora.Pos.Core;

namespace Garvora.Pos.Hotel
{
    /// <summary>
    /// View-model RoomChargeSlip-a.
    /// </summary>
    public sealed record RoomChargeSlipData(
        string RoomLabel,
        IReadOnlyList<RoomChargeSlipItem> Items,
        double Amount,
        string At,
        string Lang = "en")
    {
        public string? HotelName { get; init; }
        public string? GuestName { get; init; }
        public string? OrderNumber { get; init; }
        public string? Currency { get; init; }
        public string? TimeZone { get; init; }
        /// <summary>
        /// Guest name, items and stub all default to shown.
        /// </summary>
        public RoomChargeSlipBlocks Blocks { get; init; } = new(true, true, true);
    }

    public sealed record RoomChargeSlipBlocks(bool GuestName = true, bool Items = true, bool Stub = true);
}
