/*
 * Holds the result of classifying one scanned code as an immutable record. The kind and the raw
 * code are required, and every other detail is an optional init-only property that is set only
 * when it applies. ToMap flattens the record into a string-keyed map for output. It always writes
 * kind and code, adds other entries only for properties that are not null, and turns enum values
 * into their wire strings through the ScanWire extension methods.
 */
using System.Collections.Generic;

namespace Garvora.Scan.Classify;

/// <summary>
/// Результат классификации кода. kind — нейтральный (ean/weight/gs1/marking/sscc/excise/
/// cell/session/task/place/unknown/invalid); <see cref="ToMap"/> собирает каноничную карту
/// из заполненных полей.
/// </summary>
public sealed record ScanClass(ScanKind Kind, string Code)
{
    public ScanSymbology? Symbology { get; init; }

    public string? Format { get; init; }

    public string? Gtin { get; init; }
    public string? ContentGtin { get; init; } // AI 02 — GTIN вложенного содержимого
    public string? Serial { get; init; }      // AI 21
    public string? Lot { get; init; }         // AI 10
    public string? Expiry { get; init; }      // AI 17 YYMMDD
    public string? BestBefore { get; init; }  // AI 15 YYMMDD — «годен до»
    public string? ProducedAt { get; init; }  // AI 11 YYMMDD — дата производства
    public double? NetWeightKg { get; init; } // AI 310n (вес кг)
    public long? Count { get; init; }         // AI 30 (количество)
    public string? Sscc { get; init; }        // AI 00
    public IReadOnlyDictionary<string, string>? Ais { get; init; }
    public string? MarkingFormat { get; init; }
    public string? Crypto { get; init; }
    public string? CryptoKey { get; init; }
    public string? Mrp { get; init; }
    public bool? Incomplete { get; init; }
    public bool? GsRestored { get; init; }

    public string? Prefix { get; init; }
    public string? Plu { get; init; }
    public int? Grams { get; init; }
    public int? PriceMinor { get; init; }

    public string? ExciseFormat { get; init; }
    public string? WhId { get; init; }
    public string? CellCode { get; init; }
    public string? SessionId { get; init; }
    public string? TaskId { get; init; }
    public string? PickListId { get; init; }
    public int? PlaceNo { get; init; }
    public ScanKind? Like { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// Каноничная карта <see cref="ScanClass"/>: kind и code — всегда, прочие поля — только
    /// непустые. Перечисления пишутся в wire-представлении <see cref="ScanWire"/>.
    /// </summary>
    public IReadOnlyDictionary<string, object> ToMap()
    {
        // The map starts with kind and code, so both are present even when every optional property
        // is null; Kind goes out as its wire string, for example ScanKind.Ean becomes "ean".
        var m = new Dictionary<string, object>
        {
            ["kind"] = Kind.Wire(),
            ["code"] = Code,
        };
        // Symbology?.Wire() yields null when no symbology was set, so the key is left out rather
        // than written as a string.
        Put("symbology", Symbology?.Wire());
        Put("format", Format);
        Put("gtin", Gtin);
        Put("contentGtin", ContentGtin);
        Put("serial", Serial);
        Put("lot", Lot);
        Put("expiry", Expiry);
        Put("bestBefore", BestBefore);
        Put("producedAt", ProducedAt);
        // A nullable value type boxes to null when it is empty and to the bare value otherwise, so
        // a NetWeightKg of 1.25 is stored as the double 1.25 and an unset one is skipped.
        Put("netWeightKg", NetWeightKg);
        Put("count", Count);
        Put("sscc", Sscc);
        Put("ais", Ais);
        Put("markingFormat", MarkingFormat);
        Put("crypto", Crypto);
        Put("cryptoKey", CryptoKey);
        Put("mrp", Mrp);
        Put("incomplete", Incomplete);
        Put("gsRestored", GsRestored);
        Put("prefix", Prefix);
        Put("plu", Plu);
        Put("grams", Grams);
        Put("priceMinor", PriceMinor);
        Put("exciseFormat", ExciseFormat);
        Put("whId", WhId);
        Put("cellCode", CellCode);
        Put("sessionId", SessionId);
        Put("taskId", TaskId);
        Put("pickListId", PickListId);
        Put("placeNo", PlaceNo);
        Put("like", Like?.Wire());
        Put("error", Error);
        return m;

        void Put(string k, object? v)
        {
            // Only null is filtered out: an empty string, a zero or false is still written, and
            // because the indexer overwrites, a repeated key would keep the last value.
            if (v is not null) m[k] = v;
        }
    }
}
