namespace Garvora.Pos.Taking;

/// <summary>What the shared-terminal rule says about a bill opened by another waiter.</summary>
public enum PosForeignVerdict { Own, Allow, Pin, Deny }

/// <summary>What this waiter may do with that bill now: edit it, only view it, or ask for a PIN.</summary>
public enum PosForeignAccess { Edit, View, Ask }
