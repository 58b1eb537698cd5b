namespace Garvora.Business.ShiftTasks;

/// <summary>Причина сбоя операции с задачами смены.</summary>
public enum ShiftFailure
{
    /// <summary>
    /// None is the default value and means no failure occurred.
    /// </summary>
    None,
    Offline,
    Auth,
    Rejected,
}
