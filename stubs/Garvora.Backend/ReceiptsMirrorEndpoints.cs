// Stand-in for the product's own HTTP backend, which can't be had here: the receipts the till recorded at
// POST /receipts (sales and corrections, stamped with their cashier and time, and refunds; kept by
// PosMoneyEndpoints in the PosReceiptsBook below) handed to the order pipeline stand-in, which keeps each
// location's receipts mirror from them: GET /admin/receipts/mirror/{owner} answers {"receipts": [...]}, the owner's
// receipts in the order they were recorded.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Garvora.Backend;

public static class ReceiptsMirrorEndpoints
{
    public static WebApplication MapReceiptsMirrorEndpoints(this WebApplication app)
    {
        var book = PosReceiptsBook.Of(app);
        app.MapGet("/admin/receipts/mirror/{owner}", (string owner) =>
        {
            lock (book.Gate)
                return Results.Json(new JsonObject
                {
                    ["receipts"] = new JsonArray([.. book.Receipts.Concat(book.Refunds)
                        .Where(kv => kv.Key.StartsWith(owner + "/", StringComparison.Ordinal))
                        .Select(kv => (JsonNode?)kv.Value.DeepClone())]),
                });
        });
        return app;
    }
}

/// <summary>The receipts of a running stand-in, by "{owner}/{id}" (refunds by "{owner}/{opId}"), under their one lock.</summary>
public sealed class PosReceiptsBook
{
    private static readonly ConditionalWeakTable<WebApplication, PosReceiptsBook> Books = new();

    public object Gate { get; } = new();
    public Dictionary<string, JsonObject> Receipts { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, JsonObject> Refunds { get; } = new(StringComparer.Ordinal);

    public static PosReceiptsBook Of(WebApplication app) => Books.GetValue(app, _ => new PosReceiptsBook());
}
