/*
 * Builds JSON request bodies for the stocktake gateway and reduces each reply through a mapping
 * delegate passed to PostJsonAsync. Warehouse-scoped calls start from BaseAsync, which fetches the
 * owner id on every call and then adds the warehouse id and any extra pairs. Task actions instead
 * copy the caller's body and add only the owner id.
 */
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Tsd.Stocktake;

/// <summary>Stocktake against the REST gateway. Every request is scoped to the owner,
/// and task actions carry an idempotency key.</summary>
public sealed class StocktakeApiBackend(TsdApi api) : IStocktakeBackend
{
    private async Task<JsonObject> BaseAsync(string warehouseId, params (string Key, JsonNode? Value)[] extra)
    {
        var body = new JsonObject
        {
            ["userId"] = await api.OwnerIdAsync().ConfigureAwait(false),
            ["warehouseId"] = warehouseId,
        };
        foreach (var (key, value) in extra)
        {
            // Extras are written after the base keys, so an extra named "userId" or "warehouseId"
            // replaces the base value.
            body[key] = value;
        }

        return body;
    }

    public async Task<TsdApiResult<JsonObject>> SessionAsync(string warehouseId, string sessionId) =>
        await api.PostJsonAsync(
                "sessions/get",
                await BaseAsync(warehouseId, ("sessionId", sessionId)).ConfigureAwait(false),
                static o => o)
            .ConfigureAwait(false);

    /// <summary>
    /// Suppliers without an id are skipped, and a missing name falls back to the id, so {"id":"s1"}
    /// becomes ("s1", "s1"); a missing "suppliers" array gives an empty list.
    /// </summary>
    public async Task<TsdApiResult<IReadOnlyList<(string Id, string Name)>>> SuppliersAsync(string warehouseId) =>
        await api.PostJsonAsync<IReadOnlyList<(string Id, string Name)>>(
                "moves/return-bases",
                await BaseAsync(warehouseId).ConfigureAwait(false),
                static o =>
                    (TsdJson.Arr(o, "suppliers") ?? [])
                    .OfType<JsonObject>()
                    .Where(static s => TsdJson.Str(s, "id") is not null)
                    .Select(static s => (TsdJson.Str(s, "id")!, TsdJson.Str(s, "name") ?? TsdJson.Str(s, "id")!))
                    .ToList())
            .ConfigureAwait(false);

    /// <summary>
    /// The second tuple value is the reply's "canAssign" flag, and it counts as false when absent;
    /// a missing "tasks" array gives an empty list.
    /// </summary>
    public async Task<TsdApiResult<(IReadOnlyList<JsonObject> Tasks, bool Observed)>> TasksAsync(
        string warehouseId
    ) =>
        await api.PostJsonAsync<(IReadOnlyList<JsonObject>, bool)>(
                "tasks/list",
                await BaseAsync(warehouseId).ConfigureAwait(false),
                static o => (
                    (IReadOnlyList<JsonObject>)(TsdJson.Arr(o, "tasks") ?? []).OfType<JsonObject>().ToList(),
                    TsdJson.Bool(o, "canAssign") ?? false
                ))
            .ConfigureAwait(false);

    public async Task<TsdApiResult<JsonObject>> TaskAsync(string action, JsonObject body)
    {
        // Cloning leaves the caller's object unchanged, and the owner id set next overwrites any
        // userId the caller supplied.
        var full = (JsonObject)body.DeepClone();
        full["userId"] = await api.OwnerIdAsync().ConfigureAwait(false);
        // A new idempotency key is generated on each call, so calling TaskAsync again sends a
        // different key.
        return await api.PostJsonAsync(
                $"tasks/{action}",
                full,
                static o => o,
                new Dictionary<string, string> { ["Idempotency-Key"] = Uuid7.Generate() }
            )
            .ConfigureAwait(false);
    }
}
