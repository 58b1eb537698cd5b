/*
 * Sends each marking request as a JSON POST through the shared TsdApi and parses the reply with
 * MarkingParse. Every body carries the owner and warehouse from the Who given at construction, so
 * one backend instance serves one user on one warehouse.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Marking;

/// <summary>
/// IMarkingBackend over the Core <c>marking/*</c> + <c>sessions/get</c> envelopes.
/// </summary>
public sealed class TsdMarkingBackend : IMarkingBackend
{
    private readonly TsdApi _api;
    private readonly TsdSessionClient.Who _who;

    public TsdMarkingBackend(TsdApi api, TsdSessionClient.Who who)
    {
        _api = api;
        _who = who;
    }

    /// <summary>
    /// Identity fields go in first and the pairs after, so Body(("sscc", "X")) yields {userId,
    /// warehouseId, sscc: "X"}, and a pair named userId would overwrite the owner.
    /// </summary>
    private JsonObject Body(params (string, JsonNode?)[] pairs)
    {
        var o = new JsonObject { ["userId"] = _who.OwnerId, ["warehouseId"] = _who.WarehouseId };
        foreach (var (k, v) in pairs) o[k] = v;
        return o;
    }

    /// <summary>
    /// A reply with no parsable box throws inside the parser.
    /// </summary>
    public Task<TsdApiResult<BoxInfo>> ExpandAsync(string sscc) =>
        _api.PostJsonAsync("marking/expand", Body(("sscc", sscc)),
            o => MarkingParse.Box(o) ?? throw new InvalidOperationException("no sscc"));

    public Task<TsdApiResult<IReadOnlyList<RegistryCode>>> CodesAsync(IReadOnlyList<string> codes) =>
        _api.PostJsonAsync("marking/codes",
            Body(("codes", new JsonArray(codes.Select(c => (JsonNode?)c).ToArray()))), MarkingParse.Codes);

    /// <summary>
    /// The list and the single document share one endpoint, and only "mode" tells them apart.
    /// </summary>
    public Task<TsdApiResult<IReadOnlyList<UpdHeader>>> UpdsAsync() =>
        _api.PostJsonAsync("marking/upds", Body(("mode", "list")), MarkingParse.Upds);

    public Task<TsdApiResult<UpdDoc>> UpdAsync(string updId) =>
        _api.PostJsonAsync("marking/upds", Body(("mode", "get"), ("updId", updId)),
            o => MarkingParse.Upd(o) ?? throw new InvalidOperationException("no upd"));

    /// <summary>
    /// The result is read from session.posted.marking, and the journal is not requested.
    /// </summary>
    public Task<TsdApiResult<PostedMarking>> PostedMarkingAsync(string sessionId) =>
        _api.PostJsonAsync("sessions/get", Body(("sessionId", sessionId), ("journal", false)),
            o => MarkingParse.Posted(TsdJson.Obj(TsdJson.Obj(TsdJson.Obj(o, "session"), "posted"), "marking")));
}
