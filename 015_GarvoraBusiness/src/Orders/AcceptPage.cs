namespace Garvora.Business.Orders;

/// <summary>Setting of the arrival sound.</summary>
public enum ArrivalSoundMode { Off, Once, Repeat }

/// <summary>Progress of saving an order acknowledgment.</summary>
public enum AcceptanceSaveKind { Idle, Saving, Sent, Saved, Failed }
