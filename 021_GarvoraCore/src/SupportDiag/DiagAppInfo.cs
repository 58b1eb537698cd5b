/*
 * Two immutable records that carry app metadata and optional installation context, with only Name
 * required.
 */
namespace Garvora.Core.SupportDiag;

public sealed record DiagAppInfo(string Name, string? Version = null, string? Build = null, string? Platform = null, string? Os = null, string? Arch = null, string? Device = null);

public sealed record DiagContextInfo(string? Brand = null, string? LocationId = null, string? BridgeId = null, string? InstallId = null);
