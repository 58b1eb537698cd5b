/*
 * Declares the vocabulary of the cells feature: suggestion kinds, the messages it can show, and
 * its backend contract.
 */
using System.Text.Json.Nodes;
using Garvora.Tsd;

namespace Garvora.Tsd.Cells;

public enum SuggestKind
{
    HasProduct,
    Empty,
}

public enum CellsMsg
{
    PickCell,
    Placed,
    Moved,
    CellInfo,
    ScanFrom,
    PickProduct,
    NeedMarking,
    Duplicate,
    OtherWarehouse,
    UnknownCell,
    SameCell,
    OverSource,
    OverUnplaced,
    ScanRequired,
    Closed,
    NothingInCell,
    MovedAll,
}

/// <summary>
/// Each backend call is scoped by a warehouse id and returns a JsonObject inside a TsdApiResult;
/// WhereAsync also sends a string-to-string body.
/// </summary>
public interface ICellsBackend
{
    Task<TsdApiResult<JsonObject>> CellsAsync(string warehouseId);
    Task<TsdApiResult<JsonObject>> WhereAsync(string warehouseId, IReadOnlyDictionary<string, string> body);
    Task<TsdApiResult<JsonObject>> SessionAsync(string warehouseId, string sessionId);
}
