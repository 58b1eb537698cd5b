namespace Garvora.Business.Staff;

// План-факт периода: по сотруднику плановые и фактические минуты и счётчики
// отклонений.
public sealed record StaffPlanFact(
    string EmployeeSub,
    int PlannedShifts = 0,
    int PlannedMin = 0,
    int WorkedShifts = 0,
    int ActualMin = 0,
    int LateCount = 0,
    int MissedCount = 0,
    int UnplannedCount = 0,
    int OpenCount = 0);
