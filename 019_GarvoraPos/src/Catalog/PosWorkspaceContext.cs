namespace Garvora.Pos.Catalog;

/// <summary>
/// The parent's injected workspace inputs. Gateway POS injects <see cref="DeviceId"/> and <see cref="RoleId"/>
/// from, respectively, the station identity (same source that resolves the hardware class) and the signed
/// role session; shell reports, native clients inject whatever they know. <see cref="LocalChoice"/> is only
/// the local cashier's picker selection, guarded by the parent's per-role list.
/// <para>No injected inputs at all reproduces the current workspace-less CoreUI 2.0.0 dialog experience
/// unchanged: <see cref="PosActiveWorkspace.Workspace"/> stays null and <see cref="PosActiveWorkspace.Layout"/>
/// stays null. <see cref="KnownDevices"/> closes the mirror hole by declaration: a provider that supports
/// projection lists its device ids there, and a known device never falls back to the default.</para>
/// </summary>
public sealed record PosWorkspaceContext(
    string? DeviceId = null,
    string? RoleId = null,
    string? LocalChoice = null,
    IReadOnlyCollection<string>? KnownDevices = null,
    string? DeviceKind = null,
    PosFormFactor? FormFactor = null);
