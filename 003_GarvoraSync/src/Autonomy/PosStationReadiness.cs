namespace Garvora.Sync.Autonomy;

/// <summary>
/// Estado operativo agregado de la estación POS: responde "¿podemos abrir, operar y cerrar?".
/// Reúne los campos crudos de aprovisionamiento, key, bundle, reloj y revocación del dispositivo.
/// </summary>
public sealed record PosStationReadiness(
    bool Provisioned, bool KeyPresent, bool KeyLost, string KeyLevel,
    long BundleVersion, long BundleExp, long BundleSyncUntil,
    long AutonomyDays, int People,
    IReadOnlyList<string> NeedsPin, IReadOnlyList<string> CanDelegate,
    IReadOnlyList<string> DelegationKeyMissing,
    string ClockUncertain, bool DeviceRevoked);
