using Garvora.Pos.Money.Staff;

namespace Garvora.Pos.Money.Comp
{
    /// <summary>Pomoc zaměstnance za den napříč celým obchodem.</summary>
    public sealed record StaffMealDaySummary(
        int Count,
        double Amount,
        IReadOnlyList<StaffMealDayRow> ByStaff);
}
