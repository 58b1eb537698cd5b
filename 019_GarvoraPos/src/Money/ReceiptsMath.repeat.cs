namespace Garvora.Pos.Money;

/// <summary>A sale's refund standing: nothing refunded · some (but not everything) · all.</summary>
public enum RefundState { None, Partial, Full }

