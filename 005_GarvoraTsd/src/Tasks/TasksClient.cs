/*
 * Declares a task backend that lists tasks, optionally only mine, and runs commands.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Tasks;

public interface ITasksBackend
{
    Task<TsdApiResult<JsonObject>> ListAsync(string warehouseId, bool mine);

    Task<TsdApiResult<JsonObject>> CommandAsync(string action, JsonObject body, string operationId);
}
