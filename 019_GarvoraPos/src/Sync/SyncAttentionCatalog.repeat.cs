namespace Garvora.Pos.Sync;

/// <summary>The app-owned action attached to one user-owned command.</summary>
public enum SyncAttentionAction { None, Retry, Discard, ReviewMovement, SaleDishes, Refund, Mark402, Pickup, Face, Support }
