namespace Garvora.Pos.Offline;

/// <summary>
/// A folder-scoped write of a parsed signal JSON.
/// </summary>
public delegate Task<Garvora.Core.Models.SignalResult> OrderSignalWrite(
    string domainFolder, string orderId, System.Text.Json.Nodes.JsonObject payload);
