namespace Garvora.Pos.Bridge;

/// <summary>One fiscal device on the account, for the bridge's device chips.</summary>
public sealed record BridgeRosterDevice(
    string Id, string Name, BridgeDeviceRole Role, string Model, BridgeDeviceHealth Health, string? Message);
