/*
 * Sends cells and session lookups for one warehouse as JSON POSTs, each body carrying the stored
 * owner id and the warehouse id plus any extra string fields, and hands back the response object
 * unchanged through an identity mapper.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Cells;

/// <summary>POST a cells endpoint with <c>{userId, warehouseId, ...extra}</c> through
/// <see cref="TsdApi.PostJsonAsync{T}"/>.</summary>
public sealed class CellsApiBackend : ICellsBackend
{
    private readonly TsdApi _api;
    private readonly string _ownerId;

    public CellsApiBackend(TsdApi api, string ownerId)
    {
        _api = api;
        _ownerId = ownerId;
    }

    private JsonObject Body(string warehouseId, IReadOnlyDictionary<string, string>? extra = null)
    {
        var o = new JsonObject { ["userId"] = _ownerId, ["warehouseId"] = warehouseId };
        // Extra entries are written after the base keys, so an extra "userId" or "warehouseId"
        // replaces the base value; a null map adds nothing.
        foreach (var (k, v) in extra ?? new Dictionary<string, string>()) o[k] = v;
        return o;
    }

    public Task<TsdApiResult<JsonObject>> CellsAsync(string warehouseId) =>
        _api.PostJsonAsync("cells/get", Body(warehouseId), o => o);

    public Task<TsdApiResult<JsonObject>> WhereAsync(string warehouseId, IReadOnlyDictionary<string, string> body) =>
        _api.PostJsonAsync("cells/where", Body(warehouseId, body), o => o);

    /// <summary>
    /// The session id travels as one more body field beside the owner and warehouse ids.
    /// </summary>
    public Task<TsdApiResult<JsonObject>> SessionAsync(string warehouseId, string sessionId) =>
        _api.PostJsonAsync("sessions/get", Body(warehouseId, new Dictionary<string, string> { ["sessionId"] = sessionId }), o => o);
}
