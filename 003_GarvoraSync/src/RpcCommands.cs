using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// The shape of a Net API (rpc) command on the queue. The body is an ordinary CommandRequest —
/// a type, an entity, the financial flag, the location scope, the dependency ids, an operation
/// id and a payload as raw JSON text. Only the ROUTE differs: rpc:&lt;endpoint&gt;:&lt;action&gt;.
/// </summary>
public static class RpcCommands
{
    public const string RoutePrefix = "rpc";
    /// <summary>
    /// The trailing colon keeps "rpc" from matching a route such as "rpcx:..." when used as a
    /// prefix.
    /// </summary>
    public const string RouteMatch = RoutePrefix + ":";
    public const string ReceiptsEndpoint = "receipts";
    /// <summary>
    /// Matches every action on the receipts endpoint, e.g. "rpc:receipts:read".
    /// </summary>
    public const string ReceiptsRouteMatch = RoutePrefix + ":" + ReceiptsEndpoint + ":";

    public static string RouteOf(string endpoint, string action) => $"{RoutePrefix}:{endpoint}:{action}";

    public sealed record Route(string Endpoint, string Action);

    /// <summary>The endpoint and action a command's route names, or null when it names neither.</summary>
    public static Route? ParseRoute(string route)
    {
        // Exactly three non-empty parts are required: "rpc:sales:post" parses, while "rpc:sales",
        // "rpc::post" and "rpc:a:b:c" all give null, so an endpoint or action can never contain a
        // colon.
        var parts = route.Split(':');
        return parts.Length == 3 && parts[0] == RoutePrefix && parts[1].Length > 0 && parts[2].Length > 0
            ? new Route(parts[1], parts[2])
            : null;
    }

    /// <summary>
    /// One queued Net API command, built the one way every caller builds one. Endpoint and
    /// action become the ROUTE the transport dispatches on; the JSON becomes the PAYLOAD; the
    /// location travels as the scope's locationId when there is one.
    /// </summary>
    public static CommandRequest Request(string endpoint, string action, string type, string entity,
        bool financial, JsonObject payload, string locationId, IReadOnlyList<string>? deps = null,
        string? operationId = null) => new()
    {
        Type = type,
        Route = RouteOf(endpoint, action),
        Entity = entity,
        Financial = financial,
        Scope = string.IsNullOrEmpty(locationId) ? new Dictionary<string, string>() : new Dictionary<string, string> { ["locationId"] = locationId },
        PayloadJson = payload.ToJsonString(),
        Deps = deps ?? [],
        OperationId = operationId,
    };
}
