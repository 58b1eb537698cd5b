namespace Garvora.Pos.Money.GiftReceipt;

/// <summary>A gift receipt hides the prices; an exchange receipt also carries the exchange date.</summary>
public enum GiftReceiptKind { Gift, Exchange }
