using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// <summary>Canonical canvas profile state reported to the signed-in designer.</summary>
/// <param name="ProfileId">Active device profile.</param>
/// <param name="SourceId">Management source recorded on the profile.</param>
/// <param name="SourceMissing">True when the recorded source is missing.</param>
/// <param name="SourceAhead">True when the runtime exposes an LTB not in the source.</param>
/// <param name="Orphans">LTB ids exposed by the active runtime outside that source.</param>
/// <param name="Count">Profile entry count.</param>
/// <param name="Max">Applied profile row ceiling.</param>
public sealed record PosProfileStatus(
    string ProfileId,
    string SourceId,
    bool SourceMissing,
    bool SourceAhead,
    IReadOnlyList<string> Orphans,
    int Count,
    int Max)
{
    /// <summary>Serialize to the camelCase <c>PayloadResult.Data</c> object.</summary>
    public JsonObject ToJson() => new()
    {
        ["profileId"] = ProfileId,
        ["sourceId"] = SourceId,
        ["sourceMissing"] = SourceMissing,
        ["sourceAhead"] = SourceAhead,
        ["orphans"] = PosDesignJson.Array(Orphans),
        ["count"] = Count,
        ["max"] = Max,
    };
}
