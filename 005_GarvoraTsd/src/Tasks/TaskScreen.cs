/*
 * Enums for the shift window and the actions on a task.
 */
namespace Garvora.Tsd.Tasks;

public enum ShiftWindow
{
    Today,
    Yesterday,
}

public enum TaskAction
{
    Take,
    Open,
    Release,
    Done,
}
