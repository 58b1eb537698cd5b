using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Garvora.Tsd.Picking;

// Mounts the pick/* endpoints on the shared transport; `operationId` rides as
// the idempotency key of each command. Bodies and envelopes are returned
// unchanged for the model.
public sealed class ApiPickingBackend : IPickingBackend
{
    private readonly TsdApi _api;
    public ApiPickingBackend(TsdApi api) => _api = api;

    public Task<TsdApiResult<JsonObject>> ListAsync(JsonObject body)
        => _api.PostJsonAsync<JsonObject>("pick/list", body, o => o);

    public Task<TsdApiResult<JsonObject>> GetAsync(JsonObject body)
        => _api.PostJsonAsync<JsonObject>("pick/get", body, o => o);

    /// <summary>
    /// The same operationId must be reused on a retry so the service can recognize the repeat and
    /// apply the command only once.
    /// </summary>
    public Task<TsdApiResult<JsonObject>> CommandAsync(string action, JsonObject body, string operationId)
        => _api.PostJsonAsync<JsonObject>($"pick/{action}", body, o => o,
            new Dictionary<string, string> { ["Idempotency-Key"] = operationId });
}
