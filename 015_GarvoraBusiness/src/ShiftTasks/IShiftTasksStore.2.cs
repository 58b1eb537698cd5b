namespace Garvora.Business.ShiftTasks;

/// <summary>
/// Локальное хранилище задач смены: выбранная локация, слепок доски и режим просмотра.
/// </summary>
public interface IShiftTasksStore
{
    /// <summary>Выбранная локация владельца.</summary>
    string? LocationId(string owner);
    /// <summary>
    /// Passing null clears the selected location for this owner.
    /// </summary>
    void SetLocationId(string owner, string? locationId);
    /// <summary>Сохранённый слепок доски; null — слепка нет.</summary>
    ShiftBoardSnapshot? LoadBoard(string owner, string locationId);
    /// <summary>
    /// The board is stored per owner and location pair.
    /// </summary>
    void SaveBoard(string owner, string locationId, ShiftBoardSnapshot snapshot);
    /// <summary>Режим просмотра.</summary>
    string View { get; set; }
}
