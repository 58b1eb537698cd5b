using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// <summary>
/// Outcome of one <c>app.designSave</c>. Always <see cref="Ok"/> for the device
/// half (which either took atomically or left the device untouched); the cloud
/// half is reported independently through <see cref="Status"/> and carries the
/// renderer decisions a shared save can raise.
/// </summary>
/// <param name="Status">ok | profile-locked | transfer | blocked | conflict |
/// offer | error.</param>
/// <param name="File">Authoritative layout JSON to apply (device or cloud head).</param>
/// <param name="WorkspaceId">Live workspace id the renderer now edits against.</param>
/// <param name="Reason">Binary offer: same-rev-different | forked.</param>
/// <param name="CloudRev">Resulting workspace revision on a draft success.</param>
/// <param name="Code">Machine detail on refusal/conflict/offer (e.g. noChannel).</param>
/// <param name="Op">Offending op index on a transfer/blocked refusal/error.</param>
public sealed record PosDesignSaveResult(
    string Status,
    JsonObject? File = null,
    string? WorkspaceId = null,
    string? Reason = null,
    int? CloudRev = null,
    string? Code = null,
    int? Op = null)
{
    /// <summary>True for the device half (the layout is written locally).</summary>
    public bool Ok => Status == "ok";

    /// <summary>
    /// Outcome object carried to <c>POST /api/workspaces/{id}/accept</c> by the
    /// renderer's accept pass. Only the cloud-taken fields travel back.
    /// </summary>
    public JsonObject OutcomeJson()
    {
        // Only status, reason, cloudRev and code go into the outcome. File, WorkspaceId and Op
        // never leave the renderer.
        var o = new JsonObject { ["status"] = Status };
        // Unset fields are left out of the object rather than written as JSON null.
        if (Reason != null) o["reason"] = Reason;
        // The pattern skips only a null revision, so a revision of 0 is still written as a number.
        if (CloudRev is int rev) o["cloudRev"] = rev;
        if (Code != null) o["code"] = Code;
        return o;
    }
}
