namespace Garvora.Pos.Design.Sample;

public sealed record PosDesignSampleTerms(string Item, string Place, string Guest)
{
    /// <summary>
    /// The neutral row matches the retail row.
    /// </summary>
    public static PosDesignSampleTerms Neutral { get; } = new("product", "counter", "customer");

    /// The business type's own nouns — one for the item, one for the place it is handed
    /// over at, one for the person it is handed to. An unknown type reads as the neutral
    /// row
    private static readonly Dictionary<string, PosDesignSampleTerms> ByType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["restaurant"] = new("dish", "table", "guest"),
        ["cafe"] = new("dish", "table", "guest"),
        ["bar"] = new("dish", "table", "guest"),
        ["fastfood"] = new("dish", "table", "guest"),
        ["canteen"] = new("dish", "table", "guest"),
        ["retail"] = new("product", "counter", "customer"),
        ["ecommerce"] = new("product", "warehouse", "customer"),
        ["hotel"] = new("service", "room", "guest"),
        ["beauty"] = new("service", "chair", "client"),
        ["pickup_point"] = new("parcel", "cell", "recipient"),
        ["chat"] = new("service", "counter", "client"),
        ["booking_services"] = new("service", "office", "client"),
        ["professional_services"] = new("service", "office", "client"),
        ["education"] = new("course", "classroom", "student"),
        ["blog"] = new("article", "site", "reader"),
        ["corporate_site"] = new("service", "office", "visitor"),
        ["widgets"] = new("service", "site", "visitor"),
        ["clinic"] = new("service", "office", "client"),
        ["auto_service"] = new("work", "office", "client"),
    };

    /// <summary>
    /// Null or empty input gives Neutral. Lookup trims and ignores case, so " Cafe " reads as dish,
    /// table, guest, and whitespace alone falls back to Neutral.
    /// </summary>
    public static PosDesignSampleTerms Of(string? businessType)
        => businessType is { Length: > 0 } t && ByType.TryGetValue(t.Trim(), out var row) ? row : Neutral;
}
