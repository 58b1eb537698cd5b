using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Scan;

/// <summary>
/// Зеркало <c>barcode-index.json</c> — карта штрихкод → (itemId, variantId).
///
/// Формат: <c>{version, codes:{код:{itemId, variantId}}, updatedAt}</c>; запись без строкового
/// <c>itemId</c> пропускается (мусор не валит весь файл); нет <c>version</c> — считаем 1.
/// </summary>
public sealed record ScanIndexFile
{
    public int Version { get; init; } = 1;
    public IReadOnlyDictionary<string, ScanIndexRef> Codes { get; init; } = new Dictionary<string, ScanIndexRef>();
    public string? UpdatedAt { get; init; }

    /// <summary>
    /// Throws JsonException when the root is not an object; a malformed code entry inside "codes"
    /// never throws and is only skipped.
    /// </summary>
    public static ScanIndexFile Parse(string json)
    {
        var root = JsonNode.Parse(json) as JsonObject
            ?? throw new JsonException("barcode-index.json: не объект");
        // Keys are compared ordinally, so codes differing only in case are distinct entries.
        var codes = new Dictionary<string, ScanIndexRef>(StringComparer.Ordinal);
        if (root["codes"] is JsonObject cs)
        {
            foreach (var (code, node) in cs)
            {
                if (node is not JsonObject o) continue;
                var itemId = JsonRead.Str(o, "itemId");
                if (itemId is null) continue; // обязательное поле невалидно → запись не считаем
                // A duplicate key in the JSON overwrites the earlier one here, so the last entry
                // wins.
                codes[code] = new ScanIndexRef(itemId, JsonRead.Str(o, "variantId"));
            }
        }
        return new ScanIndexFile
        {
            Version = JsonRead.Int(root, "version") ?? 1,
            Codes = codes,
            UpdatedAt = JsonRead.Str(root, "updatedAt"),
        };
    }
}
