using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Controller;

/// <summary>
/// Fiscal channel selection: the optional LAN sale and status calls and the
/// cloud hardware commands.
/// </summary>
public sealed record PosFiscalChannel(
    System.Func<string, JsonObject, CancellationToken, Task<LanSaleOutcome>>? LanSale = null,
    System.Func<string, CancellationToken, Task<JsonNode?>>? LanStatus = null,
    IHardwareCommands? Cloud = null)
{
    /// <summary>Pre-configuration / unwired: nothing reachable.</summary>
    public static PosFiscalChannel None { get; } = new(null, null, null);
}
