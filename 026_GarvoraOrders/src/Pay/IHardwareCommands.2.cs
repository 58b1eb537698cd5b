using System.Text.Json.Nodes;

namespace Garvora.Orders.Pay;

/// <summary>
/// Sends a command to a terminal device and awaits the response.
/// </summary>
public interface IHardwareCommands
{
    /// <summary>
    /// Sends a command to the terminal at <paramref name="locationId"/>
    /// and awaits the response envelope for the given <paramref name="command"/> key.
    /// </summary>
    Task<JsonNode> SendAsync(
        string locationId,
        string command,
        JsonObject payload,
        TimeSpan timeout,
        CancellationToken ct = default);
}
