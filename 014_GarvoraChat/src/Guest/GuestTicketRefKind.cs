namespace Garvora.Chat.Guest;
#nullable enable

using System.Collections.Generic;

/// <summary>
/// Generic reference kinds a guest chat ticket can point at
/// (spec/chat/config.md §30) — plugin-agnostic: each operator application
/// interprets `id` its own way.
/// </summary>
public static class GuestTicketRefKind
{
    /// <summary>An order.</summary>
    public const string Order = "order";

    /// <summary>A table reservation.</summary>
    public const string Reservation = "reservation";

    /// <summary>An appointment/booking.</summary>
    public const string Appointment = "appointment";

    /// <summary>A room (hotel booking).</summary>
    public const string Room = "room";

    /// <summary>A product (warranty/spare-part case).</summary>
    public const string Product = "product";

    /// <summary>Anything else — the `id` is an opaque plugin token.</summary>
    public const string Other = "other";

    /// <summary>All known ref kinds.</summary>
    public static readonly IReadOnlyList<string> All = [Order, Reservation, Appointment, Room, Product, Other];

}
