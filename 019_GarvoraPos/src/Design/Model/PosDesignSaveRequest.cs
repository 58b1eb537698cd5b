using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// <summary>
/// One <c>app.designSave</c> call. Orchestrates the device copy (atomic) and, for
/// the <c>shared</c> / clone actions, the cloud half afterwards. Best-effort by
/// contract, mirroring <c>WorkspaceWriter.FlushOps</c> and the web bridge: a cloud
/// rejection never fails the device save; the device result stands and the cloud
/// outcome is reported separately.
/// </summary>
/// <param name="Workspace">Designer session workspace id (the draft key).</param>
/// <param name="Part">Part id whose <c>file</c> the ops drive.</param>
/// <param name="Ops">The whole determinate op list (undo stack + this op).</param>
/// <param name="Save">Action: device | draft | shared (publish) | clone (copy/fork
/// channel share); viewing is not a save.</param>
/// <param name="WorkspaceRev">Optimistic-lock revision for the draft path.</param>
/// <param name="Resolution">Binary offer answer: "save" | "keep" | "clone".</param>
public sealed record PosDesignSaveRequest(
    string Workspace,
    string Part,
    IReadOnlyList<JsonObject> Ops,
    string Save = "device",
    int? WorkspaceRev = null,
    string? Resolution = null);
