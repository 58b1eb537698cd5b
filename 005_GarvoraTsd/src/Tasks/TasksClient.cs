using System.Text.Json.Nodes;

namespace Garvora.Tsd.Tasks;

public interface ITasksBackend
{
    Task<TsdApiResult<JsonObject>> ListAsync(string warehouseId, bool mine);

    Task<TsdApiResult<JsonObject>> CommandAsync(string action, JsonObject body, string operationId);
}

/// <summary>
/// Cached per scope and mine flag as raw JSON with a millisecond time; Load returns a nullable
/// tuple.
/// </summary>
public interface ITasksCache
{
    void Save(string scope, bool mine, string json, long atMs);
    (string Json, long AtMs)? Load(string scope, bool mine);
}
