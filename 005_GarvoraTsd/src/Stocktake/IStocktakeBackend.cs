/*
 * Declares the stocktake backend: it reads a session, suppliers and tasks per warehouse, and runs
 * task actions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Stocktake;

public interface IStocktakeBackend
{
    Task<TsdApiResult<JsonObject>> SessionAsync(string warehouseId, string sessionId);

    Task<TsdApiResult<IReadOnlyList<(string Id, string Name)>>> SuppliersAsync(string warehouseId);

    /// <summary>
    /// Tasks come back with an Observed flag beside the list.
    /// </summary>
    Task<TsdApiResult<(IReadOnlyList<JsonObject> Tasks, bool Observed)>> TasksAsync(string warehouseId);

    Task<TsdApiResult<JsonObject>> TaskAsync(string action, JsonObject body);
}
