namespace Garvora.Business.Salon;

/// <summary>
/// Колонка журнала визитов: специалист и его визиты.
/// </summary>
public sealed record SalonColumn(
    SalonSpecialist? Specialist,
    IReadOnlyList<Reservation> Reservations)
{
    /// <summary>Цвет колонки: цвет специалиста или серый для визитов без специалиста.</summary>
    public uint Color => Specialist is null
        ? 0xFF9CA3AF      // неназначенные — серые
        : SalonBoard.ParseHexColor(Specialist.Color);
}
