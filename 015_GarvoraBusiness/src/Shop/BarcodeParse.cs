using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Business.Data;

namespace Garvora.Business.Shop;

/// <summary>Shop barcode parsing: weighted EAN-13 detection and the barcode-to-item index.</summary>
public static partial class PosBarcode
{
    /// <summary>Weighted EAN-13 barcodes: a leading 2 followed by twelve digits.</summary>
    [GeneratedRegex(@"^2[0-9]{12}\z")]
    private static partial Regex WeightedRe();

    /// <summary>True for weighted EAN-13 barcodes (2-PPPPP-VVVVV-C).</summary>
    public static bool IsWeightedEan13(string code) => WeightedRe().IsMatch(code);

    /// <summary>The barcode index rule: per item (kind=dish, not archived), its optional
    /// "barcodes" array plus the legacy "barcode" field; trimmed, blanks skipped, first item
    /// id wins per barcode (ordinal match semantics).</summary>
    public static IReadOnlyDictionary<string, string> ParseBarcodeIndex(string? raw)
    {
        // Unparsable or blank input is not an error: the index is simply empty.
        JsonNode? root;
        try { root = string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw); }
        catch (JsonException) { root = null; }

        // Items arrive plain or under "products" (map keyed by id, or a list).
        IEnumerable<JsonObject> items = root switch
        {
            JsonObject o when o["products"] is JsonObject map => map.Select(kv => kv.Value).OfType<JsonObject>(),
            JsonObject o when o["products"] is JsonArray l => l.OfType<JsonObject>(),
            JsonArray a => a.OfType<JsonObject>(),
            _ => Array.Empty<JsonObject>(),
        };

        // Ordinal keys: codes must match byte for byte, with no culture or case folding.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // Only live dish items are indexed; a missing "archived" counts as not archived.
            if (Wire.BoolN(item["archived"]) == true || Wire.Str(item, "kind") != "dish") continue;
            var id = Wire.Str(item, "id");
            if (id is null) continue;

            // The "barcodes" array entries come first, so when both fields name a barcode the
            // array wins the order; the legacy field is added last.
            var codes = new List<string>();
            if (item["barcodes"] is JsonArray arr)
                foreach (var c in arr) if (Wire.Str(c) is { } v) codes.Add(v);
            if (Wire.Str(item, "barcode") is { } legacy) codes.Add(legacy);

            foreach (var code in codes)
            {
                var trimmed = code.Trim();
                // A barcode shared by two items keeps the first item seen; " 123 " and "123" are
                // the same key after trimming.
                if (trimmed.Length > 0) dict.TryAdd(trimmed, id); // TryAdd = first id wins
            }
        }
        return dict;
    }
}

/// <summary>Device-local shop scanner settings, stored as JSON at the given path.</summary>
public sealed class ShopScannerPrefs(string path)
{
    public const string FileName = "shop-scanner.json";

    /// <summary>Fixed-scanner mode. No file → off.</summary>
    public bool FixedMode
    {
        get
        {
            try
            {
                // A missing file, unreadable JSON or a missing or non-true flag all read as off.
                if (File.Exists(path) && BusinessEnv.ParseObject(File.ReadAllText(path)) is { } o)
                    return Wire.BoolN(o["fixedScannerMode"]) == true;
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return false;
        }
        set
        {
            try
            {
                // GetFullPath gives a relative file name a directory, so CreateDirectory is never
                // handed an empty path.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                // Overwrites the whole file, so only this one setting is kept.
                File.WriteAllText(path, new JsonObject { ["fixedScannerMode"] = value }.ToJsonString());
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
