namespace Garvora.Platform.Resources;

/// <summary>Raw Windows battery/power measurement.</summary>
public readonly record struct WindowsPowerStatus(
    byte AcLineStatus,
    byte BatteryFlag,
    byte BatteryLifePercent,
    byte SystemStatusFlag);
