namespace Garvora.Business.Devices;

/// <summary>
/// What a manager asks the server for: "физ. устройство ... Можно задать одну постоянную ссылку" — a device. The macOS panel sends
/// no expiresAt at all; the site stores and trusts whatever it is given, so the <see cref="OrderFlowConfig.CODE_LIFETIME"/> expiry
/// the staff form uses would silently stop existing devices after 24 hours.
/// </summary>
public sealed record NewDeviceCode(
    string Name,
    DeviceTarget Target,
    IReadOnlyList<string> Locations,
    string ExpiresAtIso,
    string? Pin,
    IReadOnlySet<string> Permissions);
