using System.Text.Json.Nodes;

namespace Garvora.Tsd.Tasks;

// Live client: JSON via the session's TsdApi, data scoped to the server
// session owner.
public sealed class TsdTasksBackend : ITasksBackend
{
    private TsdApi _api;

    public TsdTasksBackend(TsdApi api) => _api = api;

    public async Task<TsdApiResult<JsonObject>> ListAsync(string warehouseId, bool mine)
    {
        // A null owner means no signed-in session; the request is never sent and the caller gets
        // Unauthorized.
        var owner = await _api.OwnerIdAsync().ConfigureAwait(false);
        if (owner is null)
            return new TsdApiResult<JsonObject>.Unauthorized();

        return await _api.PostJsonAsync<JsonObject>("tasks/list", new JsonObject
        {
            ["userId"] = owner,
            ["warehouseId"] = warehouseId,
            ["mine"] = mine,
        }, o => o).ConfigureAwait(false);
    }

    // Accept is device-initiated, so identity is the signed-in session
    // owner, never anything the caller names. Action bodies already
    // scope by userId; this injects the authoritative value. The wire op
    // id rides as the Idempotency-Key header (not a body field).
    public async Task<TsdApiResult<JsonObject>> CommandAsync(
        string action,
        JsonObject body,
        string? operationId)
    {
        var owner = await _api.OwnerIdAsync().ConfigureAwait(false);
        if (owner is null)
            return new TsdApiResult<JsonObject>.Unauthorized();

        // userId is set again after the copy below, so a userId key in the caller's body never
        // replaces the session owner.
        var scoped = new JsonObject { ["userId"] = owner };
        // Nodes are deep-cloned because a JsonNode can belong to only one parent; moving them
        // would throw or strip the caller's body.
        foreach (var (key, node) in body)
            scoped[key] = node?.DeepClone();
        scoped["userId"] = owner;

        // operationId is passed with the null-forgiving operator, so a retry only dedupes when the
        // caller supplies the same id.
        return await _api.PostJsonAsync<JsonObject>(
            "tasks/" + action,
            scoped,
            o => o,
            new Dictionary<string, string> { ["Idempotency-Key"] = operationId! })
            .ConfigureAwait(false);
    }
}
