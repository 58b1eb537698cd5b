using System.Text.Json.Nodes;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// The I/O of one kitchen print cycle that <see cref="KitchenPrintFlow"/> carries out for a <see cref="KitchenPrintRun"/>:
/// write the print claim, wait, read the order back, and print the ticket on the station's printer.
/// </summary>
public interface IKitchenPrintIo
{
    /// <summary>Writes the claim; false when it was not sent.</summary>
    Task<bool> SubmitAsync(KitchenPrintClaimOp op, CancellationToken ct = default);

    Task DelayAsync(int delayMs, CancellationToken ct = default);

    /// <summary>The order as stored now; null when it could not be read.</summary>
    Task<JsonNode?> ReadBackAsync(CancellationToken ct = default);

    /// <summary>Prints the ticket; the outcome word ("printed", "queued", "failed" …).</summary>
    Task<string> PrintAsync(KitchenDocument doc, string opId, KitchenPrintTarget target, CancellationToken ct = default);
}
