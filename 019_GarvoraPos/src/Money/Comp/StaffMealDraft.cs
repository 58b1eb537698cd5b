namespace Garvora.Pos.Money.Comp
{
    /// <summary>
    /// Rozpracovaná pomoc zaměstnance.
    /// </summary>
    public sealed record StaffMealDraft(
        string Kind,
        string? StaffSub = null,
        string? StaffName = null,
        string? Note = null,
        bool OverLimit = false);
}
