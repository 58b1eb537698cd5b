namespace Garvora.Orders.Bill;

/// <summary>Whether the fiscal register (KKT) can print a non-fiscal text document: <see cref="FiscalPrint.Readiness"/>.</summary>
public enum FiscalReadiness { Ready, NoKkt, BridgeOld, NoText }
