using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;

namespace Garvora.Pos.Catalog;

/// <summary>
/// The whole <c>products.json</c>: a version stamp and <b>every item, archived
/// included</b>.
/// </summary>
public sealed record ScanProductsFile(
    int Version,
    IReadOnlyDictionary<string, ScanProduct> Products,
    string? UpdatedAt = null)
{
    /// <summary>An empty store at version 1.</summary>
    public static ScanProductsFile Empty { get; } = new(1, new Dictionary<string, ScanProduct>());

    /// <summary>
    /// Lenient parse. A bad product is dropped, not fatal, so a single odd
    /// row in <c>products.json</c> cannot take the whole catalog offline.
    /// </summary>
    public static ScanProductsFile Parse(string raw)
    {
        // A top-level value that is not an object throws, so the repository reads the whole
        // catalog as unparseable rather than empty.
        var root = JsonNode.Parse(raw) as JsonObject
            ?? throw new JsonException("products.json: не объект");

        var items = new Dictionary<string, ScanProduct>(StringComparer.Ordinal);
        if (root["products"] is JsonObject bag)
        {
            foreach (var (key, node) in bag)
            {
                // Non-object entries such as null, strings or arrays are skipped silently.
                if (node is not JsonObject obj) continue;
                // The map key is the product id; it fills in a missing `id`.
                if (obj["id"] is null) obj["id"] = key;
                try
                {
                    // A row that fails to bind is dropped here; the catch clauses keep one bad
                    // product from failing the whole parse.
                    if (obj.Deserialize<ScanProduct>(GarvoraJson.Options) is { } product)
                        items[key] = product;
                }
                catch (JsonException) { }
                catch (InvalidOperationException) { }
            }
        }

        // A missing or non-integer version reads as 1, the same as Empty.
        var version = root["version"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 1;
        var updatedAt = root["updatedAt"] is JsonValue u && u.TryGetValue<string>(out var s) ? s : null;
        return new ScanProductsFile(version, items, updatedAt);
    }
}
