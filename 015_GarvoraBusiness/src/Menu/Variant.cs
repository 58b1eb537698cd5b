using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Menu
{
    /// <summary>One of the dish's serving options — the exact mirror of the
    /// browser's <c>menu.entity.js</c> <c>mExtractDishOptions</c> projection
    /// ({id, name, translations, nutrition:{calories,proteins,fats,carbs},
    /// price, isDefault}). A dish with exactly one variant sells as that
    /// variant; a dish with none (a per-100g by-weight dish such as Шоти)
    /// sells with no option and its export omits the variant object entirely.</summary>
    public sealed record Variant(
        string Id = "",
        string Name = "",
        IReadOnlyDictionary<string, string>? NameTranslations = null,
        double Price = 0,
        bool? IsDefault = null,
        double? Calories = null,
        double? Proteins = null,
        double? Fats = null,
        double? Carbs = null)
    {
        /// <summary>Key order matches the browser's options object, so the
        /// bridge's export (which echoes these objects) maps 1:1.</summary>
        public JsonObject ToJson()
        {
            // Only non-default values are written, so a Variant built with defaults serialises to
            // an empty object, and From reads missing keys back as those same defaults.
            var o = new JsonObject();
            if (Id != "") o["id"] = Id;
            if (Name != "") o["name"] = Name;
            if (NameTranslations != null) o["nameTranslations"] = Wire.MapJson(NameTranslations);
            // A price of 0 is omitted, so a free variant and one with no price produce identical
            // JSON.
            if (Price != 0) o["price"] = Price;
            if (IsDefault is bool b) o["isDefault"] = b;
            // The mirror's one rule: nutrition object only when ≥1 is a number.
            Nutrition.Write(o, Calories, Proteins, Fats, Carbs);
            return o;
        }

        /// <summary>
        /// Missing or unreadable id, name and price fall back to empty and 0, matching what ToJson
        /// leaves out.
        /// </summary>
        public static Variant From(JsonObject o) => new(
            Id: Wire.Str(o, "id") ?? "",
            Name: Wire.Str(o, "name") ?? "",
            NameTranslations: Wire.StrMapN(o, "nameTranslations"),
            Price: Wire.Dbl(o, "price") ?? 0,
            IsDefault: Wire.BoolN(o, "isDefault"),
            Calories: Wire.Dbl(o, "calories"),
            Proteins: Wire.Dbl(o, "proteins"),
            Fats: Wire.Dbl(o, "fats"),
            Carbs: Wire.Dbl(o, "carbs"));

        /// <summary>
        /// Equality goes through ToJson rather than field comparison, so the NameTranslations
        /// dictionary is compared by content instead of by reference, and fields that ToJson omits
        /// at their defaults cannot tell two variants apart.
        /// </summary>
        public bool Equals(Variant? other) => other is not null
            && Wire.Same(ToJson(), other.ToJson());

        /// <summary>
        /// The hash comes from the same JSON that Equals compares, so variants that are equal hash
        /// alike when used in sets or dictionary keys.
        /// </summary>
        public override int GetHashCode() => ToJson().ToJsonString().GetHashCode(StringComparison.Ordinal);
    }
}
