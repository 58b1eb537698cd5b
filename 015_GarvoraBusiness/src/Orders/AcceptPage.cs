namespace Garvora.Business.Orders;

/// <summary>Progress of saving an order acknowledgment.</summary>
public enum AcceptanceSaveKind { Idle, Saving, Sent, Saved, Failed }
