/*
 * Checks locally whether a scanned code may be bound to a menu item, picks catalog items that
 * could take it, and turns the server's bind replies into a closed set of outcome records for the
 * UI. IsBindable screens the raw code, and Candidates walks categories in order, gathering unique
 * items. A successful reply goes through ParseDone and a refusal through RefusalOf. RiskDetail
 * formats the log line.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Callers switch on the concrete subtype, and NeedsPin is true for the three PIN cases only.
/// </summary>
public abstract record BarcodeBindOutcome
{
    /// <summary>Сервер потребовал PIN, отверг его или PIN без права.</summary>
    public bool NeedsPin => this is PinRequired or PinRejected or PinNoRight;

    public sealed record Done(
        string Action, string ItemId, string Code, IReadOnlyList<string> Barcodes,
        string? Name = null, string? Via = null) : BarcodeBindOutcome;

    public sealed record PinRequired : BarcodeBindOutcome;
    public sealed record PinRejected : BarcodeBindOutcome;
    public sealed record PinNoRight : BarcodeBindOutcome;
    public sealed record Forbidden : BarcodeBindOutcome;
    public sealed record ItemNotFound : BarcodeBindOutcome;
    public sealed record Variants : BarcodeBindOutcome;
    public sealed record Taken(string OwnerItemId, string? OwnerName) : BarcodeBindOutcome;
    public sealed record NotBindable(string Kind) : BarcodeBindOutcome;
    public sealed record Failed : BarcodeBindOutcome;
}

/// <summary>
/// Привязка ШК к товару с поста: весовой EAN-13 и (в РФ-точке) код маркировки
/// не привязываются; кандидаты — по названию ИЛИ точному PosCode; ответы сервера
/// переводятся в исходы для UI.
/// </summary>
public static class PosBarcodeBind
{
    /// <summary>ШК от 4 до 64 символов без пробелов.</summary>
    public const int MinLength = 4;

    public const int MaxLength = 64;

    /// <summary>Лимит кандидатов под одним ШК.</summary>
    public const int CandidateLimit = 30;

    public static bool IsBindable(string? raw, bool ruLocation = false)
    {
        // Null becomes empty and fails the length check. Trimming means surrounding spaces don't
        // count, so " 4607 " has length 4 and passes.
        var c = (raw ?? "").Trim();
        if (c.Length is < MinLength or > MaxLength) return false;
        // Inner whitespace or any control character below 0x20 rejects the code.
        if (c.Any(ch => char.IsWhiteSpace(ch) || ch < 0x20)) return false;
        if (WeightBarcode.IsWeightedEan13(c)) return false; // весовой EAN-13
        // The marking-code test runs only when ruLocation is set. Elsewhere such codes can pass.
        if (ruLocation && RuMarking.LooksLikeMarkingCode(c)) return false;
        return true;
    }

    /// <summary>Лента кандидатов по названию ИЛИ точному PosCode.</summary>
    public static IReadOnlyList<CdnMenuItem> Candidates(
        IEnumerable<CdnCategory> categories, string? query, int limit = CandidateLimit)
    {
        // An empty or blank query matches every item, so the result is the first limit unique
        // items in category order.
        var q = (query ?? "").Trim();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<CdnMenuItem>();
        foreach (var category in categories)
            foreach (var item in category.Items)
            {
                // Checked before adding, so at most limit items come back, and a limit of zero or
                // less gives an empty list.
                if (result.Count >= limit) return result;
                // Items without an id are skipped. An id counts as seen even if the filter below
                // then rejects it, so later copies of it are skipped too.
                if (string.IsNullOrEmpty(item.Id) || !seen.Add(item.Id)) continue;
                // The name match is case-insensitive in the current culture. The code match
                // compares the normalized PosCode with the trimmed query as typed.
                if (q.Length > 0 &&
                    !(item.Name ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase) &&
                    PosItemCode.Normalize(item.PosCode) != q)
                    continue;
                result.Add(item);
            }
        return result;
    }

    /// <summary>200 {ok, action, itemId, code, barcodes, name, via}.</summary>
    public static BarcodeBindOutcome ParseDone(JsonObject root)
    {
        // Only a JSON boolean true counts as success, and anything else gives Failed.
        if (root["ok"] is JsonValue ok && ok.TryGetValue<bool>(out var isOk) && isOk)
        {
            var barcodes =
                (root["barcodes"] as JsonArray ?? new JsonArray()).Select(MoneyApi.Content).OfType<string>().ToList();
            return new BarcodeBindOutcome.Done(
                Action: MoneyApi.Content(root["action"]) ?? "",
                ItemId: MoneyApi.Content(root["itemId"]) ?? "",
                Code: MoneyApi.Content(root["code"]) ?? "",
                Barcodes: barcodes,
                Name: MoneyApi.Content(root["name"]) is { Length: > 0 } nm && !string.IsNullOrWhiteSpace(nm) ? nm : null,
                Via: MoneyApi.Content(root["via"]));
        }
        return new BarcodeBindOutcome.Failed();
    }

    /// <summary>Отказы сервера → UI-пояснения.</summary>
    public static BarcodeBindOutcome RefusalOf(int status, JsonObject? body)
    {
        // A null body falls to default, so the outcome rests on the status alone.
        switch (body == null ? null : MoneyApi.Content(body["error"]))
        {
            case "pin_required":
                return new BarcodeBindOutcome.PinRequired();
            case "pin_rejected":
                return new BarcodeBindOutcome.PinRejected();
            case "pin_no_right":
                return new BarcodeBindOutcome.PinNoRight();
            case "forbidden":
                return new BarcodeBindOutcome.Forbidden();
            case "variants":
                return new BarcodeBindOutcome.Variants();
            case "barcode_taken":
                var ownerItemId = MoneyApi.Content(body!["ownerItemId"]) ?? "";
                var name = MoneyApi.Content(body["ownerName"]);
                return new BarcodeBindOutcome.Taken(
                    ownerItemId,
                    !string.IsNullOrWhiteSpace(name) ? name : null);
            case "not_bindable":
                // A missing kind defaults to "format".
                return new BarcodeBindOutcome.NotBindable(MoneyApi.Content(body!["kind"]) ?? "format");
            case "not_found":
                return new BarcodeBindOutcome.ItemNotFound();
            default:
                // For an unknown or absent error, 404 gives ItemNotFound and any other status,
                // such as 500, gives Failed.
                return status == 404 ? new BarcodeBindOutcome.ItemNotFound() : new BarcodeBindOutcome.Failed();
        }
    }

    /// <summary>Строка для риск-журнала привязки.</summary>
    public static string RiskDetail(bool bind, string code, string name, string? byName) =>
        (bind ? "+" + code + " → " + name : "−" + code + " (" + name + ")")
        + (string.IsNullOrWhiteSpace(byName) ? "" : " · PIN: " + byName);
}
