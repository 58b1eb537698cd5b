namespace Garvora.Pos.Offline;

/// <summary>How long the device's free space lasts at the current rate (<see cref="DaysLeft"/>,
/// null when unknown) and whether it is already low.</summary>
public sealed record StorageOutlook(double? DaysLeft, bool Low);
