namespace Garvora.Orders.Pay;

using System.Text.Json.Nodes;

/// <summary>The outcome of a remote issuance: the recorded receipt (null when recording was skipped)
/// and the fiscal outcome.</summary>
public sealed record RemoteReceiptResult(JsonObject? Receipt, FiscalOutcome Fiscal);
