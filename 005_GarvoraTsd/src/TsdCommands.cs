/*
 * Builds sync command requests for warehouse scanning sessions. Each public factory checks its
 * arguments and builds a JSON payload through Base. It then hands the payload to Request, which
 * adds the route, the session entity and the scope. Routes have the form prefix + "sessions/" +
 * action, and PathOf reverses that mapping, accepting only actions listed in SessionActions. JSON
 * inputs the caller still holds (basis, plan, counts, resolutions, line extras) are deep-cloned,
 * so the built payload shares no nodes with them.
 */
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Tsd;

/// <summary>TSD command FACTORIES. They return a <c>Garvora.Sync.CommandRequest</c> and
/// NEVER touch Garvora.Sync's pipeline, store, or sender — the app enqueues.
///
/// All endpoints, the scan scope, and the entity are explicit parameters from the app.</summary>
public static class TsdCommands {
    public const string RoutePrefix = "tsd:";

    /// <summary>A session's identity — the ownership scope for every command.</summary>
    public sealed record Target(string OwnerId, string WarehouseId, string SessionId, string? LocationId);

    /// <summary>
    /// Route("post") gives "tsd:sessions/post". The action is not checked against SessionActions
    /// here, so any string yields a route.
    /// </summary>
    public static string Route(string action) => RoutePrefix + "sessions/" + action;

    /// <summary>The session action of a command route, or null when the route is not a TSD command.</summary>
    public static string? PathOf(string route) {
        // Both prefix checks are ordinal, so a route with different letter case is not treated as
        // a TSD command.
        if (!route.StartsWith(RoutePrefix, StringComparison.Ordinal)) return null;
        var path = route[RoutePrefix.Length..];
        if (!path.StartsWith("sessions/", StringComparison.Ordinal)) return null;
        var action = path["sessions/".Length..];
        // Returns the path after the prefix, such as "sessions/open" for "tsd:sessions/open", not
        // the bare action. A well-formed route with an unlisted action, such as
        // "tsd:sessions/close", gives null.
        return SessionActions.Contains(action) ? path : null;
    }

    /// <summary>
    /// Every command of one session gets the same entity key, e.g. "tsd-session:S1" for session S1.
    /// </summary>
    public static string Entity(string sessionId) => $"tsd-session:{sessionId}";

    /// <summary>The session actions a TSD command route may carry.</summary>
    public static IReadOnlySet<string> SessionActions { get; } =
        new HashSet<string>(new[] { "open", "line", "count", "resolve", "submit", "reopen", "cancel", "post" }, StringComparer.Ordinal);

    /// <summary>userId + warehouseId + sessionId + the non-null extra fields.</summary>
    private static JsonObject Base(Target t, params (string Key, JsonNode? Value)[] extra) {
        // The three identity fields are always written first. Extra pairs whose value is null are
        // skipped, so an unset optional field is absent from the JSON rather than written as null.
        var o = TsdJson.Obj(("userId", t.OwnerId), ("warehouseId", t.WarehouseId), ("sessionId", t.SessionId));
        foreach (var (k, v) in extra) {
            if (v != null) {
                o[k] = v;
            }
        }
        return o;
    }

    private static CommandRequest Request(string action, string type, Target t, JsonObject payload, IReadOnlyList<string>? deps = null, string? baseVersion = null) {
        // locationId enters the scope only when it is non-empty. warehouseId and sessionId are
        // always set, and these commands are always marked non-financial.
        var scope = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(t.LocationId)) {
            scope["locationId"] = t.LocationId!;
        }
        scope["warehouseId"] = t.WarehouseId;
        scope["sessionId"] = t.SessionId;
        return new CommandRequest {
            Type = type,
            Route = Route(action),
            Entity = Entity(t.SessionId),
            Financial = false,
            Scope = scope,
            PayloadJson = payload.ToJsonString(),
            Deps = deps ?? Array.Empty<string>(),
            BaseVersion = baseVersion,
        };
    }

    public static CommandRequest Open(Target t, TsdOperationKind kind, JsonObject? basis = null,
        bool? blind = null, string? counterpartWarehouseId = null, string? countRule = null, JsonArray? plan = null) {
        // Kinds without a server session are rejected before any payload is built.
        if (!TsdOperationKinds.Session(kind)) {
            throw new ArgumentException(TsdOperationKinds.Wire(kind) + " has no server session", nameof(kind));
        }
        return Request("open", "tsd.session.open", t, Base(t,
            ("kind", TsdOperationKinds.Wire(kind)),
            ("basis", basis?.DeepClone() ?? TsdJson.Obj(("type", "none"))),
            ("blind", blind),
            ("counterpartWarehouseId", counterpartWarehouseId),
            ("countRule", countRule),
            ("plan", plan?.DeepClone())));
    }

    /// <summary>A locally scanned line.</summary>
    public sealed record LineDraft {
        public LineDraft(string LineOpId, string? ProductId, string? UnknownCode, double QtyDelta, string AtIso,
            string BySub, string StationId, string? Unit = null, IReadOnlyList<string>? Codes = null, JsonObject? Extra = null) {
            // Throws when both are null or both are set, so each line names either a known product
            // or an unknown scanned code.
            if ((ProductId == null) == (UnknownCode == null)) {
                throw new ArgumentException("exactly one of productId / unknownCode");
            }
            // QtyDelta must be non-zero, finite and at most 1,000,000 in magnitude. For example,
            // -3 passes, 0 throws, and NaN fails the IsFinite test.
            if (QtyDelta == 0 || Math.Abs(QtyDelta) > 1_000_000 || !double.IsFinite(QtyDelta)) {
                throw new ArgumentException("qtyDelta out of range");
            }
            // A null Codes list counts as zero codes and is stored as an empty array.
            if ((Codes?.Count ?? 0) > 1000) {
                throw new ArgumentException("too many codes");
            }
            this.LineOpId = LineOpId; this.ProductId = ProductId; this.UnknownCode = UnknownCode;
            this.QtyDelta = QtyDelta; this.AtIso = AtIso; this.BySub = BySub; this.StationId = StationId;
            this.Unit = Unit; this.Codes = Codes ?? Array.Empty<string>(); this.Extra = Extra;
        }

        public string LineOpId { get; }
        public string? ProductId { get; }
        public string? UnknownCode { get; }
        public double QtyDelta { get; }
        public string AtIso { get; }
        public string BySub { get; }
        public string StationId { get; }
        public string? Unit { get; }
        public IReadOnlyList<string> Codes { get; }
        public JsonObject? Extra { get; }

        public JsonObject ToJson() {
            var o = new JsonObject();
            if (Extra != null) {
                // Extra keys are copied first, so the fixed fields written below replace any Extra
                // key of the same name, such as an Extra "qtyDelta".
                foreach (var (k, v) in Extra) {
                    o[k] = v?.DeepClone();
                }
            }
            o["lineOpId"] = LineOpId;
            if (ProductId != null) {
                o["productId"] = ProductId;
            }
            if (UnknownCode != null) {
                o["unknownCode"] = UnknownCode;
            }
            o["qtyDelta"] = TsdJson.Number(QtyDelta);
            if (Unit != null) {
                o["unit"] = Unit;
            }
            // The codes array is omitted entirely when there are no codes.
            if (Codes.Count > 0) {
                var a = new JsonArray();
                foreach (var c in Codes) {
                    a.Add((JsonNode?)c);
                }
                o["codes"] = a;
            }
            o["at"] = AtIso;
            return o;
        }
    }

    public static CommandRequest Lines(Target t, IReadOnlyList<LineDraft> lines, IReadOnlyList<string>? deps = null) {
        // Each command carries between 1 and 500 lines. An empty list or 501 lines throws before
        // any JSON is built.
        if (lines.Count == 0 || lines.Count > 500) {
            throw new ArgumentException($"1..{500} lines per command", nameof(lines));
        }
        return Request("line", "tsd.line", t, Base(t, ("lines", new JsonArray(lines.Select(l => (JsonNode?)l.ToJson()).ToArray()))), deps);
    }

    /// <summary>
    /// Same 1..500 bound as Lines. Each count object is cloned into the "counts" array unchanged.
    /// </summary>
    public static CommandRequest Counts(Target t, IReadOnlyList<JsonObject> counts, IReadOnlyList<string>? deps = null) {
        if (counts.Count == 0 || counts.Count > 500) {
            throw new ArgumentException($"1..{500} counts per command", nameof(counts));
        }
        return Request("count", "tsd.count", t, Base(t, ("counts", new JsonArray(counts.Select(c => (JsonNode?)c.DeepClone()).ToArray()))), deps);
    }

    /// <summary>
    /// Unlike Lines and Counts, there is no size check, so an empty list sends an empty
    /// "resolutions" array.
    /// </summary>
    public static CommandRequest Resolve(Target t, IReadOnlyList<JsonObject> resolutions, IReadOnlyList<string>? deps = null) =>
        Request("resolve", "tsd.session.resolve", t, Base(t, ("resolutions", new JsonArray(resolutions.Select(r => (JsonNode?)r.DeepClone()).ToArray()))), deps);

    /// <summary>
    /// Submit sends only the identity fields in its payload.
    /// </summary>
    public static CommandRequest Submit(Target t, IReadOnlyList<string>? deps = null) =>
        Request("submit", "tsd.session.submit", t, Base(t), deps);

    /// <summary>
    /// Reopen takes no dependencies, so its request always has an empty Deps list. A null reason is
    /// left out of the payload.
    /// </summary>
    public static CommandRequest Reopen(Target t, string? reason = null) =>
        Request("reopen", "tsd.session.reopen", t, Base(t, ("reason", reason)));

    /// <summary>
    /// A null reason is left out of the payload. Dependencies pass through to Request as in the
    /// other factories.
    /// </summary>
    public static CommandRequest Cancel(Target t, string? reason = null, IReadOnlyList<string>? deps = null) =>
        Request("cancel", "tsd.session.cancel", t, Base(t, ("reason", reason)), deps);

    /// <summary>Post carries the base version both in the payload and as the command's base version.</summary>
    public static CommandRequest Post(Target t, long? baseVersion) =>
        Request("post", "tsd.session.post", t, Base(t, ("baseVersion", baseVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture))), baseVersion: baseVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
