namespace Garvora.Business.ShiftTasks;

/// <summary>The few values this working area keeps between launches: the per-owner location id, the active view, and the offline board snapshot.</summary>
public interface IShiftTasksStore
{
    string? View { get; set; }

    /// <summary>
    /// The location id is kept per owner, and the board per owner and location.
    /// </summary>
    string? LocationId(string owner);
    void SetLocationId(string owner, string locationId);

    ShiftBoardSnapshot? LoadBoard(string owner, string locationId);
    void SaveBoard(string owner, string locationId, ShiftBoardSnapshot snapshot);
}
