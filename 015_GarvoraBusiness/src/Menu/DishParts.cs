/*
 * Defines the parts a menu dish is built from (variant groups, add-ons, components and combo
 * items) as records that convert to and from JSON objects through the Wire helpers, plus fixed
 * lists of inventory units and storage conditions. Each ToJson leaves out fields that hold their
 * default (empty string, zero, null or an empty list). Each From puts an empty string or zero back
 * where a Wire reader yields null. VariantGroup and AddOn compare and hash by their JSON form
 * instead of field by field.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Menu;

public sealed record VariantGroup(string Id = "", string Name = "",
    IReadOnlyDictionary<string, string>? NameTranslations = null,
    IReadOnlyList<Variant>? Variants = null)
{
    /// <summary>
    /// A null Variants argument becomes an empty array, so ToJson and equality can read
    /// Variants.Count without a null check.
    /// </summary>
    public IReadOnlyList<Variant> Variants { get; init; } = Variants ?? Array.Empty<Variant>();

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (Id != "") o["id"] = Id;
        if (Name != "") o["name"] = Name;
        if (NameTranslations != null) o["nameTranslations"] = Wire.MapJson(NameTranslations);
        if (Variants.Count > 0) o["variants"] = Wire.ArrOf(Variants, v => v.ToJson());
        return o;
    }

    public static VariantGroup From(JsonObject o) =>
        new(Wire.Str(o, "id") ?? "", Wire.Str(o, "name") ?? "",
            Wire.StrMapN(o, "nameTranslations"),
            Wire.Objects(o["variants"]).Select(Variant.From).ToList());

    /// <summary>
    /// Default record equality would compare the Variants list by reference, so two groups with the
    /// same variants in different lists would differ; comparing ToJson output compares content, and
    /// a null and an empty list count as equal.
    /// </summary>
    public bool Equals(VariantGroup? other) => other is not null && Wire.Same(ToJson(), other.ToJson());

    /// <summary>
    /// Hashes the JSON text with an ordinal comparison, so the hash comes from the same ToJson
    /// output that equality uses.
    /// </summary>
    public override int GetHashCode() => ToJson().ToJsonString().GetHashCode(StringComparison.Ordinal);
}

public sealed record AddOn(string Id = "", string Name = "",
    IReadOnlyDictionary<string, string>? NameTranslations = null,
    double Price = 0, double? Calories = null, double? Proteins = null,
    double? Fats = null, double? Carbs = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (Id != "") o["id"] = Id;
        if (Name != "") o["name"] = Name;
        if (NameTranslations != null) o["nameTranslations"] = Wire.MapJson(NameTranslations);
        // A price of 0 is omitted, and From reads a missing price back as 0.
        if (Price != 0) o["price"] = Price;
        // Nutrition values stay nullable: null is omitted rather than written as 0, so a missing
        // value and a real zero stay distinct.
        Nutrition.Write(o, Calories, Proteins, Fats, Carbs);
        return o;
    }

    public static AddOn From(JsonObject o) =>
        new(Wire.Str(o, "id") ?? "", Wire.Str(o, "name") ?? "",
            Wire.StrMapN(o, "nameTranslations"),
            Wire.Dbl(o, "price").GetValueOrDefault(),
            Wire.Dbl(o, "calories"), Wire.Dbl(o, "proteins"),
            Wire.Dbl(o, "fats"), Wire.Dbl(o, "carbs"));

    public bool Equals(AddOn? other) => other is not null && Wire.Same(ToJson(), other.ToJson());

    public override int GetHashCode() => ToJson().ToJsonString().GetHashCode(StringComparison.Ordinal);
}

/// <summary>Writes the non-null fixed-shape macro fields.</summary>
internal static class Nutrition
{
    /// <summary>
    /// Each value is written only when it has one, and it overwrites any key of the same name
    /// already in o.
    /// </summary>
    public static void Write(JsonObject o, double? calories, double? proteins,
        double? fats, double? carbs)
    {
        if (calories.HasValue) o["calories"] = calories.Value;
        if (proteins.HasValue) o["proteins"] = proteins.Value;
        if (fats.HasValue) o["fats"] = fats.Value;
        if (carbs.HasValue) o["carbs"] = carbs.Value;
    }
}

public sealed record DishComponent(string ProductId = "", double Quantity = 0)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (ProductId != "") o["productId"] = ProductId;
        // A quantity of 0 is omitted, and From turns a missing quantity back into 0.
        if (Quantity != 0) o["quantity"] = Quantity;
        return o;
    }

    public static DishComponent From(JsonObject o) =>
        new(Wire.Str(o, "productId") ?? "", Wire.Dbl(o, "quantity").GetValueOrDefault());
}

public sealed record DishComboItem(string ItemId = "", double Quantity = 0)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (ItemId != "") o["itemId"] = ItemId;
        if (Quantity != 0) o["quantity"] = Quantity;
        return o;
    }

    public static DishComboItem From(JsonObject o) =>
        new(Wire.Str(o, "itemId") ?? "", Wire.Dbl(o, "quantity").GetValueOrDefault());
}

public sealed record DishProductAttrs(
    string Unit = "pcs", double? MinQty = null, double? ParLevel = null,
    string? Barcode = null, int? ShelfLifeDays = null, string? StorageCondition = null)
{
    public static readonly IReadOnlyList<string> InventoryUnits =
        ["g", "kg", "ml", "l", "pcs"];
    public static readonly IReadOnlyList<string> StorageConditions =
        ["frozen", "chilled", "cool", "ambient"];
}
