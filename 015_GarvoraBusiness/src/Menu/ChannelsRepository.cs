/*
 * Serves per-location channel settings. Profile reads fetch the stored profile for the current
 * owner and location, and profile writes go through the locations repository. Connection status
 * and menu overrides use admin integration endpoints built from the channel's wire name. CallAsync
 * turns transport failures into a "network_error" exception and non-OK replies into exceptions
 * carrying the HTTP status and the server's error code, while ConnectedAsync folds every
 * non-cancellation failure into false.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Business.Locations;
using Garvora.Core.Config;

namespace Garvora.Business.Menu;

/// <summary>
/// Per-channel profile fan-out (all Owner role, server-side).
/// Profile reads and writes go through <see cref="LocationsRepository"/>;
/// wire literals via <see cref="SalesChannels"/>.
/// </summary>
public sealed class ChannelsRepository : IChannelsApi {
    private readonly BusinessEnv _env;
    private readonly LocationsRepository _locations;

    public ChannelsRepository(BusinessEnv env, LocationsRepository locations) {
        _env = env;
        _locations = locations;
    }

    /// <summary>Owner-tier helper surface (YC only) — the channels card gates on it.</summary>
    public bool IsYc => _env.Brand.Circuit is BrandCircuit.Yc;

    /// <summary>
    /// Escapes the location id so it cannot change the query string, for example "a&amp;b" becomes
    /// "a%26b".
    /// </summary>
    private static string Q(string v) => Uri.EscapeDataString(v);

    public async Task<JsonObject> ReadProfileAsync(string locationId, CancellationToken ct = default) {
        try {
            var owner = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
            return BusinessEnv.ParseObject(
                await _env.ReadOrNullAsync(LocationsRepository.LocProfileKey(owner, locationId), ct)
                    .ConfigureAwait(false));
        } catch (Exception ex) when (ex is not OperationCanceledException && MenuOutbox.IsOfflineError(ex)) {
            // Only offline errors become status 0 "network_error"; other exceptions and
            // cancellation propagate unchanged.
            throw new ChannelApiException(0, "network_error");
        }
    }

    public async Task<bool> WriteProfileAsync(string locationId, JsonObject patch,
        CancellationToken ct = default)
        => (await _locations.SaveLocationAsync(locationId, patch, ct).ConfigureAwait(false)).Success;

    /// <summary>
    /// Returns true only for an OK reply whose "connected" field is the JSON literal true; a string
    /// "true", a missing field, a non-OK status or any exception except cancellation gives false.
    /// </summary>
    public async Task<bool> ConnectedAsync(SalesChannel ch, string locationId,
        CancellationToken ct = default) {
        try {
            var r = await _env.ApiAsync(HttpMethod.Get,
                "/admin/integrations/" + SalesChannels.Wire(ch) + "/status?locationId=" + Q(locationId),
                null, ct).ConfigureAwait(false);
            if (!r.Ok) return false;
            return BusinessEnv.ParseObject(r.Body)?["connected"] is JsonValue v &&
                   v.GetValueKind() == System.Text.Json.JsonValueKind.True;
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            return false;
        }
    }

    public async Task<JsonObject> ReadOverridesAsync(SalesChannel ch, string locationId,
        CancellationToken ct = default) {
        var r = await CallAsync(HttpMethod.Get,
            "/admin/integrations/" + SalesChannels.Wire(ch) + "/menu-overrides?locationId=" + Q(locationId),
            null, ct).ConfigureAwait(false);
        // Non-OK replies have already thrown in CallAsync, so only successful bodies reach
        // OverridesOf.
        return ChannelVisibility.OverridesOf(BusinessEnv.ParseObject(r.Body));
    }

    public async Task<JsonObject> SaveOverridesAsync(SalesChannel ch, string locationId,
        JsonObject overrides, CancellationToken ct = default) {
        // Deep-cloning keeps the caller's object out of the request tree, since a JsonNode can
        // belong to only one parent.
        var body = new JsonObject {
            ["locationId"] = locationId,
            ["overrides"] = overrides.DeepClone(),
        };
        var r = await CallAsync(HttpMethod.Post,
            "/admin/integrations/" + SalesChannels.Wire(ch) + "/menu-overrides", body, ct)
            .ConfigureAwait(false);
        // Echo-verify: the SAVED set is what we return, not what we sent.
        var saved = BusinessEnv.ParseObject(r.Body)?["overrides"] as JsonObject;
        // If the reply has no "overrides" object, the overrides that were sent are returned as the
        // result.
        return saved is not null ? (JsonObject)saved.DeepClone() : overrides;
    }

    /// <summary>Fan-out call with error-code pass-through.</summary>
    private async Task<ApiResponse> CallAsync(HttpMethod method, string path, JsonNode? body,
        CancellationToken ct) {
        ApiResponse r;
        try {
            r = await _env.ApiAsync(method, path, body, ct).ConfigureAwait(false);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // Status 0 marks that no HTTP response was received.
            throw new ChannelApiException(0, "network_error");
        }
        if (!r.Ok) {
            var obj = BusinessEnv.ParseObject(r.Body);
            // "error" wins over "code" whenever it is present, even if it is not a string: with
            // {"error":42,"code":"x"} the code passed on is null.
            var code = (obj?["error"] ?? obj?["code"]) as JsonValue;
            throw new ChannelApiException(r.Status,
                code is { } c && c.GetValueKind() == System.Text.Json.JsonValueKind.String
                    ? c.GetValue<string>()
                    : null);
        }
        return r;
    }
}
