using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Minimal description of the work screen a workspace opens: Kind is the screen intent,
/// Form is "any" by default or names the device form the workspace is meant for.
/// </summary>
public sealed record PosWorkspaceTarget(string Kind, string Form = "any");

/// <summary>
/// One cashier work screen, shown as a tab in the tab rail.
/// </summary>
/// <param name="Id">Workspace id; an opaque string.</param>
/// <param name="Name">Display name in the tab rail.</param>
/// <param name="Rev">Revision counter.</param>
/// <param name="Layout">The screen layout the workspace opens.</param>
/// <param name="Icon">Tab-rail glyph.</param>
/// <param name="TemplateId">Screen template the workspace was created from.</param>
/// <param name="ServiceModeDefault">Where a new sale begins by default, e.g. "retail".</param>
/// <param name="AppearancePatch">Sparse theme token overrides.</param>
public sealed record PosWorkspace(
    string Id, string Name, int Rev, PosScreenLayout Layout,
    string Icon = null, string TemplateId = null, string ServiceModeDefault = null,
    JsonObject AppearancePatch = null, PosWorkspaceTarget Target = null)
{
    /// <summary>The full tab-rail label: icon plus name when an icon is set, else the bare name.</summary>
    public string Label => string.IsNullOrEmpty(Icon) ? Name : Icon + " " + Name;

    /// <summary>An optional bespoke screen design; null when the classic layout is used.</summary>
    public JsonObject Design { get; init; }

    /// <summary>Optional per-device profile object; its "deviceId" names the device it applies to.</summary>
    public JsonObject DeviceProfile { get; init; }

    /// <summary>Workspace recommendation metadata.</summary>
    public JsonObject BasedOn { get; init; }

    /// <summary>The workspace's physical-device key from <see cref="DeviceProfile"/>.deviceId, or null.</summary>
    public string ProfileDeviceId =>
        DeviceProfile?["deviceId"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null;

    /// <summary>
    /// JsonObject compares by reference, so the JSON members are compared by their serialized text
    /// instead. Two objects with the same keys in a different order count as unequal. A null object
    /// gives "", while an empty object gives "{}", so those two also count as unequal.
    /// </summary>
    public bool Equals(PosWorkspace other) =>
        other is not null && Id == other.Id && Name == other.Name && Rev == other.Rev
        && Icon == other.Icon && TemplateId == other.TemplateId && ServiceModeDefault == other.ServiceModeDefault
        && Layout.Equals(other.Layout) && Equals(Target, other.Target)
        && (AppearancePatch?.ToJsonString() ?? "") == (other.AppearancePatch?.ToJsonString() ?? "")
        && (Design?.ToJsonString() ?? "") == (other.Design?.ToJsonString() ?? "")
        && (DeviceProfile?.ToJsonString() ?? "") == (other.DeviceProfile?.ToJsonString() ?? "")
        && (BasedOn?.ToJsonString() ?? "") == (other.BasedOn?.ToJsonString() ?? "");

    /// <summary>
    /// Only Id and Rev are hashed. Both are compared in Equals, so equal workspaces always hash the
    /// same. Workspaces that differ only in other fields share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Rev);
}
