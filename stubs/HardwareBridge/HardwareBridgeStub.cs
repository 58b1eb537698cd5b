// Stand-in for a venue's hardware bridge behind the cloud relay (receipt and kitchen printers, the
// fiscal register), which can't be had here. It takes the relay's "hardware.command" frames and answers
// each with a "hardware.result" frame: "print" keeps the document as printed on the addressed printer
// (by deviceId, else by role), "fiscal.sale" numbers the sale and keeps it, refusing one whose
// payments do not add up to its lines; "fiscal.status" answers the register's state (its receipts count, the
// last number, what its sale takes). It prints and fiscalizes
// nothing; an unknown printer or command is answered with an error.
using System.Text.Json.Nodes;

namespace Garvora.HardwareBridge.Stub;

public sealed class HardwareBridgeStub(params string[] printers)
{
    private readonly object _gate = new();

    /// <summary>Jobs printed: the printer, the op id and the document.</summary>
    public List<(string Printer, string OpId, JsonObject Document)> Printed { get; } = [];

    /// <summary>Fiscal sales taken, each with the receipt number it was given.</summary>
    public List<JsonObject> Sales { get; } = [];

    /// <summary>Takes one relay frame and hands the answer to <paramref name="reply"/>; false when the frame is not a command.</summary>
    public bool Receive(string frame, Action<string> reply)
    {
        if (JsonNode.Parse(frame) is not JsonObject f || f["action"]?.GetValue<string>() != "hardware.command") return false;
        var payload = f["payload"] as JsonObject ?? [];
        var result = new JsonObject { ["type"] = "hardware.result", ["requestId"] = f["requestId"]?.DeepClone() };
        lock (_gate)
        {
            switch (f["command"]?.GetValue<string>())
            {
                case "print":
                    var printer = payload["deviceId"]?.GetValue<string>() ?? payload["role"]?.GetValue<string>() ?? "";
                    if (!printers.Contains(printer)) { result["ok"] = false; result["error"] = "no printer " + printer; break; }
                    Printed.Add((printer, payload["opId"]?.GetValue<string>() ?? "", (JsonObject)payload["document"]!.DeepClone()));
                    result["ok"] = true;
                    result["data"] = new JsonObject { ["ok"] = true, ["printer"] = printer };
                    break;
                case "fiscal.sale":
                    // Like a register, a sale whose payments do not add up to its lines is refused.
                    var lines = (payload["items"] as JsonArray ?? []).OfType<JsonObject>()
                        .Sum(i => Math.Round(i["price"]!.GetValue<double>() * (i["qty"]?.GetValue<double>() ?? 1)));
                    var paid = (payload["payments"] as JsonArray ?? []).OfType<JsonObject>().Sum(p => p["amount"]!.GetValue<double>());
                    if (lines <= 0 || lines != paid) { result["ok"] = false; result["error"] = "payments do not match the receipt"; break; }
                    var sale = (JsonObject)payload.DeepClone();
                    sale["fiscalReceiptNo"] = Sales.Count + 1;
                    Sales.Add(sale);
                    result["ok"] = true;
                    result["data"] = new JsonObject { ["fiscalReceiptNo"] = Sales.Count };
                    break;
                case "fiscal.status":
                    // The register's state: the receipts it numbered, and what its sale takes (it keeps each sale's
                    // payment kinds and signs as sent, and a refund is a sale of its own).
                    result["ok"] = true;
                    result["data"] = new JsonObject
                    {
                        ["receiptsCount"] = Sales.Count,
                        ["lastReceiptNo"] = Sales.Count == 0 ? null : Sales.Count,
                        ["capabilities"] = new JsonObject
                        {
                            ["paymentKinds"] = true, ["paymentMethodSign"] = true, ["subjectSign"] = true, ["explicitRefund"] = true,
                        },
                    };
                    break;
                default:
                    result["ok"] = false;
                    result["error"] = "unknown command";
                    break;
            }
        }
        reply(result.ToJsonString());
        return true;
    }
}
