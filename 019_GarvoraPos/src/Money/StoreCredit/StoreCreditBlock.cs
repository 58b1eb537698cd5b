namespace Garvora.Pos.Money.StoreCredit;

/// <summary>The first unmet precondition of ending a return as store credit.</summary>
public enum StoreCreditBlock { Off, Offline, Tender, Exchange, School }
