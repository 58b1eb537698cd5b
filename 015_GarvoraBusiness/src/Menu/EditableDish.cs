using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Menu;

/// <summary>
/// Editable dish carrying every canonical field the editor needs to round-trip, including
/// structured fields such as variants, add-ons, media, availability and pricing.
/// </summary>
/// <remarks>
/// <see cref="Raw"/> keeps the original canonical item, so fields this type does not enumerate can be
/// preserved when the edited fields are written back onto it.
/// </remarks>
public sealed record EditableDish
{
    /// <summary>Item id this publish targets.</summary>
    public required string Id { get; init; }
    /// <summary>
    /// Summary-built dishes carry only this group of fields; translations, nutrition, variants,
    /// media and pricing stay at their empty defaults.
    /// </summary>
    public string? CategoryId { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyDictionary<string, string> NameTranslations { get; init; } = new Dictionary<string, string>();
    public string? NameLanguage { get; init; }
    public string Description { get; init; } = "";
    public IReadOnlyDictionary<string, string> DescriptionTranslations { get; init; } = new Dictionary<string, string>();
    public double? Price { get; init; }

    /// <summary>Live status raw value; defaults to active.</summary>
    public string Status { get; init; } = "active";
    public int SortOrder { get; init; }
    public int ImageCount { get; init; }
    public long? ImageVersion { get; init; }
    public string? ImagePath { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = [];
    public int? CookingTime { get; init; }
    public double? Calories { get; init; }
    public double? Proteins { get; init; }
    public double? Fats { get; init; }
    public double? Carbs { get; init; }
    public IReadOnlyList<VariantGroup> VariantGroups { get; init; } = [];
    public IReadOnlyList<AddOn> Addons { get; init; } = [];
    public IReadOnlyList<DishComponent> Components { get; init; } = [];
    public IReadOnlyList<DishComboItem> ComboItems { get; init; } = [];
    public bool TrackStock { get; init; }
    public IReadOnlyList<DishMedia> Media { get; init; } = [];
    public DishAvailability? Availability { get; init; }
    public IReadOnlyList<PricingRule> Pricing { get; init; } = [];

    /// <summary>Stop-list flag, kept separately from <see cref="Status"/>.</summary>
    public bool Stoplist { get; init; }
    /// <summary>
    /// Read and written as the raw string from JSON; no date parsing happens here.
    /// </summary>
    public string? StoplistUntil { get; init; }
    /// <summary>
    /// Keys are the location identifiers exactly as they appear in the JSON object.
    /// </summary>
    public IReadOnlyDictionary<string, double> LocationPrices { get; init; } = new Dictionary<string, double>();

    /// <summary>
    /// The full parsed canonical item, so every unknown canon field round-trips. Null when the dish was read
    /// as a wire-shape item or built from a <see cref="DishSummary"/>.
    /// </summary>
    public JsonObject? Raw { get; init; }

    /// <summary>The wire-shape item; set when a non-canonical item was decoded.</summary>
    public JsonObject? Base { get; init; }

    /// <summary>
    /// Never set by either factory here, so it stays false unless a caller sets it in an
    /// initializer.
    /// </summary>
    public bool CanonUnknown { get; init; }

    /// <summary>
    /// Decodes one wire item into the editor model. <paramref name="canonical"/> true keeps the object as
    /// <see cref="Raw"/>; false keeps it as <see cref="Base"/> instead.
    /// </summary>
    public static EditableDish FromJson(JsonObject o, string itemId, bool canonical = true)
    {
        // Strings that are absent fall back to "" and status to "active", matching the property
        // defaults, so a decoded dish and a default-built one agree on empty input.
        return new EditableDish
        {
            Id = itemId,
            CategoryId = Wire.Str(o, "categoryId"),
            Name = Wire.Str(o, "name") ?? "",
            NameTranslations = Wire.StrMap(o, "nameTranslations"),
            NameLanguage = Wire.Str(o, "nameLanguage"),
            Description = Wire.Str(o, "description") ?? "",
            DescriptionTranslations = Wire.StrMap(o, "descriptionTranslations"),
            Price = Wire.Dbl(o, "price"),
            Status = Wire.Str(o, "status") ?? "active",
            SortOrder = Wire.IntOr(o, "sortOrder", 0),
            ImageCount = Wire.IntOr(o, "imageCount", 0),
            ImageVersion = Wire.Lng(o, "imageVersion"),
            ImagePath = Wire.Str(o, "imagePath"),
            Tags = Wire.StrList(o, "tags"),
            CookingTime = Wire.Int(o, "cookingTime"),
            Calories = Wire.Dbl(o, "calories"),
            Proteins = Wire.Dbl(o, "proteins"),
            Fats = Wire.Dbl(o, "fats"),
            Carbs = Wire.Dbl(o, "carbs"),
            VariantGroups = Wire.Objects(o["variantGroups"]).Select(VariantGroup.From).ToList(),
            Addons = Wire.Objects(o["addons"]).Select(AddOn.From).ToList(),
            Components = Wire.Objects(o["components"]).Select(DishComponent.From).ToList(),
            ComboItems = Wire.Objects(o["comboItems"]).Select(DishComboItem.From).ToList(),
            TrackStock = o["inventory"] is JsonObject inv && Wire.Bool(inv, "trackStock"),
            Media = Wire.Objects(o["media"]).Select(DishMedia.From).ToList(),
            Availability = o["availability"] is JsonObject av ? DishAvailability.From(av) : null,
            Pricing = Wire.Objects(o["pricing"]).Select(PricingRule.From).ToList(),
            Stoplist = Wire.Bool(o, "stoplist"),
            StoplistUntil = Wire.Str(o, "stoplistUntil"),
            LocationPrices = o["locationPrices"] is JsonObject lp
                ? lp.Where(kv => Wire.Dbl(kv.Value) is not null).ToDictionary(kv => kv.Key, kv => Wire.Dbl(kv.Value)!.Value)
                : new Dictionary<string, double>(),
            Raw = canonical ? o : null,
            Base = canonical ? null : o
        };
    }

    /// <summary>
    /// Builds a dish from a menu summary row when there is no full item to decode; fields the row lacks
    /// keep their defaults.
    /// </summary>
    public static EditableDish FromSummary(string itemId, DishSummary? f) => new()
    {
        Id = itemId,
        CategoryId = f?.CategoryId,
        Name = f?.Name ?? "",
        Price = f?.Price,
        Status = f?.Status ?? "active",
        SortOrder = f?.SortOrder ?? 0,
        ImageCount = f?.ImageCount ?? 0,
        ImageVersion = f?.ImageVersion,
        Stoplist = f?.Stoplist ?? false,
        StoplistUntil = f?.StoplistUntil
    };
}
