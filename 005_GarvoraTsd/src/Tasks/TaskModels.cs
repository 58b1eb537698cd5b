/*
 * Enums for the kinds of warehouse tasks and their statuses.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Tasks;

public enum TsdTaskKind
{
    Receipt,
    Recount,
    Stocktake,
    Picking,
    Putaway,
    Transfer,
    Writeoff,
}

public enum TsdTaskStatus
{
    New,
    Taken,
    InProgress,
    Done,
    Cancelled,
}
