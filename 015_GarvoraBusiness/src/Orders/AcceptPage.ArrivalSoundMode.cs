namespace Garvora.Business.Orders;

/// <summary>Setting of the arrival sound.</summary>
public enum ArrivalSoundMode { Off, Once, Repeat }
