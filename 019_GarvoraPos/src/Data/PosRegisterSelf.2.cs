namespace Garvora.Pos.Data;

/// <summary>Сведения этого устройства для записи присутствия.</summary>
public sealed record PosRegisterSelf(string DeviceId, string? DeviceName = null, string? StationId = null, string? ShiftBy = null);
