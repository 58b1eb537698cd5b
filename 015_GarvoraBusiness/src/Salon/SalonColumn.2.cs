namespace Garvora.Business.Salon;

/// <summary>
/// Колонка салонной сетки: один мастер и его записи.
/// </summary>
/// <remarks>
/// Цвет колонки берётся из цвета мастера; у колонки без мастера — серый.
/// </remarks>
public sealed record SalonColumn(SalonSpecialist? Specialist, IReadOnlyList<Reservation> Reservations)
{
    /// <summary>
    /// 0xFF9CA3AF is an opaque ARGB grey, used for a column with no specialist.
    /// </summary>
    public uint Color => Specialist is { } s ? SalonBoard.ParseHexColor(s.Color) : 0xFF9CA3AFu;
}
