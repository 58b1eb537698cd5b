// Stand-in for the cloud's receipts mirror, which can't be had here: after each drain the pipeline reads the owner's
// recorded receipts from the backend stand-in (GET /admin/receipts/mirror/{owner}) and, when they changed, writes
// each location's receipts.db (SQLite: the tables receipts and receipt_items, with the columns the till's
// ReceiptsClient.ParseReceipts reads) to the receipts bucket at users/{owner}/receipts/{location}/receipts.db, as
// the till's SqliteReceiptsDb.DbBucket and KeyOf name it; the bucket is made on first use.
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Garvora.OrderPipeline.Stub;

public sealed partial class OrderPipelineStub
{
    private const string ReceiptsBucket = "db.receipts-store.example";
    private static readonly string[] ReceiptColumns =
    [
        "id", "number", "type", "location_id", "order_id", "order_number", "shift_id", "cashier_sub", "cashier_name",
        "issued_at", "date", "currency", "subtotal", "service_fee", "tip", "total", "pay_method", "received", "change",
        "original_receipt_id", "reason", "audit", "client_key", "discount", "terminal", "payments", "table_label", "void",
        "correction_kind",
    ];
    private static readonly string[] ItemColumns =
        ["receipt_id", "idx", "item_id", "name", "options", "qty", "unit_price", "line_total", "ref_idx", "snapshot"];
    private static readonly string[] SnapshotKeys =
        ["itemType", "lineId", "variantId", "providerSub", "sellerSub", "serialNumber", "serialKind", "warrantyUntil"];

    private string? _mirrored;
    private bool _receiptsBucket;

    /// <summary>Writes each location's receipts.db from the owner's receipts; nothing when they are as last written.</summary>
    private async Task MirrorReceiptsAsync()
    {
        if (await ApiAsync(HttpMethod.Get, "admin/receipts/mirror/" + Uri.EscapeDataString(ownerId), null) is not JsonObject answer
            || answer["receipts"] is not JsonArray receipts || receipts.ToJsonString() == _mirrored) return;
        if (!_receiptsBucket)
        {
            (await SendAsync(HttpMethod.Put, Url(ReceiptsBucket, ""))).Dispose();
            _receiptsBucket = true;
        }
        foreach (var location in receipts.OfType<JsonObject>().GroupBy(r => Str(r["locationId"])).Where(g => g.Key.Length > 0))
        {
            using var put = await SendAsync(HttpMethod.Put, Url(ReceiptsBucket, $"users/{ownerId}/receipts/{location.Key}/receipts.db"),
                new ByteArrayContent(ReceiptsDb(location)));
            put.EnsureSuccessStatusCode();
        }
        _mirrored = receipts.ToJsonString();
    }

    /// <summary>One location's receipts as a SQLite file's bytes.</summary>
    private static byte[] ReceiptsDb(IEnumerable<JsonObject> receipts) => Sqlite(tx =>
    {
        Exec(tx, "CREATE TABLE receipts (id TEXT PRIMARY KEY, number INTEGER, type TEXT, location_id TEXT, order_id TEXT, "
            + "order_number TEXT, shift_id TEXT, cashier_sub TEXT, cashier_name TEXT, issued_at TEXT, date TEXT, currency TEXT, "
            + "subtotal REAL, service_fee REAL, tip REAL, total REAL, pay_method TEXT, received REAL, change REAL, "
            + "original_receipt_id TEXT, reason TEXT, audit TEXT, client_key TEXT, discount TEXT, terminal TEXT, payments TEXT, "
            + "table_label TEXT, void TEXT, correction_kind TEXT)", []);
        Exec(tx, "CREATE TABLE receipt_items (receipt_id TEXT, idx INTEGER, item_id TEXT, name TEXT, options TEXT, qty REAL, "
            + "unit_price REAL, line_total REAL, ref_idx INTEGER, snapshot TEXT)", []);
        foreach (var r in receipts)
        {
            var cashier = r["cashier"] as JsonObject;
            Exec(tx, Insert("receipts", ReceiptColumns),
            [
                r["id"], r["number"], r["type"], r["locationId"], r["orderId"], r["orderNumber"], r["shiftId"], cashier?["sub"],
                cashier?["name"], r["issuedAt"], r["date"], r["currency"], r["subtotal"], r["serviceFee"], r["tip"], r["total"],
                r["payMethod"], r["received"], r["change"], r["originalReceiptId"], r["reason"], r["audit"], r["clientKey"],
                r["discount"], r["terminal"], r["payments"], r["tableLabel"], r["void"], r["correctionKind"],
            ]);
            var items = (r["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            for (var i = 0; i < items.Count; i++)
            {
                var line = items[i];
                var snapshot = new JsonObject(SnapshotKeys.Where(k => line[k] is not null).Select(k =>
                    KeyValuePair.Create(k, line[k]!.DeepClone())));
                Exec(tx, Insert("receipt_items", ItemColumns),
                [
                    r["id"], line["idx"] ?? JsonValue.Create(i), line["itemId"], line["name"], line["options"], line["qty"], line["unitPrice"],
                    line["lineTotal"], line["refIdx"], snapshot.Count > 0 ? snapshot : null,
                ]);
            }
        }
    });

    /// <summary>A new SQLite file built by <paramref name="fill"/> in one transaction, as its bytes.</summary>
    private static byte[] Sqlite(Action<SqliteTransaction> fill)
    {
        var path = Path.Combine(Path.GetTempPath(), "pipeline-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
            {
                db.Open();
                using var tx = db.BeginTransaction();
                fill(tx);
                tx.Commit();
            }
            return File.ReadAllBytes(path);
        }
        finally { File.Delete(path); }
    }

    private static string Insert(string table, string[] columns) =>
        $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select((_, i) => "$p" + i))})";

    /// <summary>Runs the statement with its values as parameters: a number as a number, text as text, an object or
    /// array as its JSON text, absent as NULL.</summary>
    private static void Exec(SqliteTransaction tx, string sql, JsonNode?[] values)
    {
        using var cmd = tx.Connection!.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
            cmd.Parameters.AddWithValue("$p" + i, values[i] switch
            {
                null => DBNull.Value,
                JsonValue v when v.TryGetValue<string>(out var s) => s,
                JsonValue v when v.TryGetValue<double>(out var d) => d,
                JsonValue v when v.TryGetValue<bool>(out var b) => b ? 1 : 0,
                var node => node.ToJsonString(),
            });
        cmd.ExecuteNonQuery();
    }
}
