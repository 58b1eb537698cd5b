using System.Text.Json;
using System.Text.Json.Nodes;
namespace Garvora.Pos.Hotel;

/// <summary>Field reads of the folio documents: a string only when the field is a JSON string, a number only when
/// it is a JSON number (NaN otherwise).</summary>
internal static class FolioJson
{
    public static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    public static double Num(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>() : double.NaN;
}

/// <summary>Folio sums in major units.</summary>
internal static class FolioMoney
{
    /// <summary>What the guest still owes: the charges less the payments.</summary>
    public static double Balance(PosFolio f) => f.Charges.Sum(c => c.Amount) - f.Payments.Sum(p => p.Amount);

    /// <summary>The currency's minor-unit digits.</summary>
    public static int MinorUnits(string currency) => Garvora.Pos.Money.RefundNoReceipt.CurrencyDigits(currency);
}

/// <summary>The owner's <c>folios.json</c>: location id → that location's folios.</summary>
internal static class PosFoliosFile
{
    public static IReadOnlyDictionary<string, IReadOnlyList<PosFolio>> Parse(string raw)
    {
        var byLocation = new Dictionary<string, IReadOnlyList<PosFolio>>();
        if (JsonNode.Parse(raw) is not JsonObject root) return byLocation;
        foreach (var (locationId, list) in root)
        {
            if (list is JsonArray arr)
                byLocation[locationId] = arr.Select(n => PosFolio.FromJson(n, locationId)).OfType<PosFolio>().ToList();
        }
        return byLocation;
    }
}

/// <summary>One ticket line printed on a room-charge slip.</summary>
public sealed record RoomChargeSlipItem(string Name, double Qty, double Total);
