namespace Garvora.Pos.Service.StockReserve;

/// <summary>Reply to a reserve call. <c>Available</c> is null when the server sent none.</summary>
public sealed record PosReserveResult(bool Reserved, bool Tracked, double? Available, PosReservation? Reservation);

/// <summary>
/// Everything a checkout-line hold needs, plus who and where: <paramref name="OwnerId"/>,
/// <paramref name="LocationId"/> and <paramref name="ReservationId"/>; <paramref name="ItemId"/> addresses the line.
/// </summary>
public sealed record PosReserveInput(string OwnerId, string LocationId, string ReservationId, string? AtLocationId,
    string ItemId, string? VariantId, string Name,
    double Quantity, string CustomerName, string? CustomerPhone, string Until, string? Note, bool Transfer,
    string OperatorName);

/// <summary>Why a reservation draft can't be sent (<see cref="PosStockReserve.Validate"/>).</summary>
public enum PosReserveDraftError { LocationRequired, QtyInvalid, QtyTooMuch, NameRequired, UntilInvalid, UntilPast, UntilTooFar }
