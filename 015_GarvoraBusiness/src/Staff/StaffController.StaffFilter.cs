namespace Garvora.Business.Staff;

/// <summary>Фильтр списка сотрудников.</summary>
public enum StaffFilter { All, OnShift, Blocked }
