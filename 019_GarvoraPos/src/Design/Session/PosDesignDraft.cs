/*
 * Converts a crash-recovery draft to a versioned JSON object and parses it back, rejecting the
 * whole draft when anything is malformed. ToJson and FromJson use the same keys, and both
 * deep-clone the ops, so the record and the JSON never share nodes.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Session;

/// <summary>The on-disk crash-recovery envelope, written by <see cref="PosDesignDraftFile"/>
/// — distinct from the <see cref="DesignWorkspaceFile"/>. Fields mirror the workspace metadata;
/// <see cref="Ops"/> is the patch the UI replays through <see cref="PosDesignOps.Replay"/>, which rebuilds
/// the edit tree from the base document.</summary>
public sealed record PosDesignDraft(string LocationId, string DeviceId, string Workspace, string Part,
    string? BaseRev, string? BaseEtag, int? WorkspaceRev, IReadOnlyList<JsonObject> Ops, string StartedAt,
    string? SavedTarget = null) {
    /// <summary>
    /// Written as "v"; FromJson returns null for any other version, so changing this makes drafts
    /// saved earlier unreadable.
    /// </summary>
    public const int V = 1;

    public JsonObject ToJson() {
        JsonObject json = new() {
            ["v"] = V, ["locationId"] = LocationId, ["deviceId"] = DeviceId,
            ["workspace"] = Workspace, ["part"] = Part, ["baseRev"] = BaseRev,
        };
        // baseEtag and savedTarget are left out when null, while baseRev and workspaceRev are
        // written as JSON null; the indexer gives null either way when read back.
        if (BaseEtag is not null) {
            json["baseEtag"] = BaseEtag;
        }

        json["workspaceRev"] = WorkspaceRev;
        json["ops"] = new JsonArray([.. Ops.Select(static op => (JsonNode?)op.DeepClone())]);
        json["startedAt"] = StartedAt;
        if (SavedTarget is not null) {
            json["savedTarget"] = SavedTarget;
        }

        return json;
    }

    public static PosDesignDraft? FromJson(JsonNode? raw) {
        if (raw is not JsonObject json || PosDesignJson.Int(json["v"]) != V) {
            return null;
        }

        if (PosDesignJson.Str(json["locationId"]) is not { } locationId || PosDesignJson.Str(json["deviceId"]) is not { } deviceId
            || PosDesignJson.Str(json["workspace"]) is not { } workspace || PosDesignJson.Str(json["part"]) is not { } part
            || PosDesignJson.Str(json["startedAt"]) is not { } startedAt
            || json["ops"] is not JsonArray rawOps) {
            return null;
        }

        if (!PosDesignOps.PartKeys.Contains(part)) {
            return null;
        }

        List<JsonObject> ops = [];
        // One entry that is not an object, or whose op kind is unknown, rejects the whole draft
        // instead of skipping that op.
        foreach (JsonNode? entry in rawOps) {
            if (entry is not JsonObject op || PosDesignJson.Str(op["op"]) is not { } kind
                || !PosDesignOps.AllOps.Contains(kind)) {
                return null;
            }

            // Cloned because a JsonNode can have only one parent, and rawOps still owns op.
            ops.Add((JsonObject)op.DeepClone());
        }

        return new(locationId, deviceId, workspace, part, PosDesignJson.Str(json["baseRev"]),
            PosDesignJson.Str(json["baseEtag"]), PosDesignJson.Int(json["workspaceRev"]), ops, startedAt,
            PosDesignJson.Str(json["savedTarget"]));
    }
}
