using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Menu;

/// <summary>The dish ⇄ menu_item JSON codec. Writing an edited dish back must
/// preserve the server-only / schema-unknown keys untouched:
/// <list type="number">
///  <item>Raw and Base both null (a brand-new dish): build the node from the model
///        over a <c>{}</c> base, stamping <c>inventory.trackStock</c> when the
///        dish tracks stock.</item>
///  <item><c>original</c> given (the dish was loaded from disk): per-key delta
///        — only keys whose edited value differs from <c>original</c>'s are
///        (re)written; absent-and-still-absent means the key is left exactly
///        as it was, which is how every key this model doesn't know about
///        (<c>schedule</c>, <c>operatingHours</c>, <c>estimatedPreparationTime</c>,
///        …) plus the server-owned ones (<c>_lastEditedBy</c>,
///        <c>_lastEditedAt</c>, …) survive.</item>
///  <item>No original (safety net): rebuild the node from the model, drop
///        exactly the keys the model owns that turned out to be absent,
///        preserving every other key (so a server-only key is never lost just
///        because the admin never edited it).</item>
/// </list></summary>
public static class DishCodec
{
    /// <summary>Every top-level menu_item key the model owns. The no-original
    /// rebuild in <see cref="ToMenuItemJson"/> removes exactly these keys when
    /// <see cref="Fresh"/> omits them; every other key (<c>schedule</c>,
    /// <c>operatingHours</c>, server-owned underscore keys, …) survives.</summary>
    internal static readonly IReadOnlySet<string> OwnedKeys = new HashSet<string>
    {
        "name", "nameTranslations", "nameLanguage", "description", "descriptionTranslations",
        "price", "status", "sortOrder", "imageCount", "imageVersion", "imagePath", "tags",
        "cookingTime", "calories", "proteins", "fats", "carbs", "variantGroups", "addons",
        "components", "comboItems", "media", "availability", "pricing", "stoplist",
        "stoplistUntil", "locationPrices",
    };

    /// <summary>Serialize an edited dish back to its menu_item JSON node — see
    /// the class doc for the per-key merge contract.</summary>
    /// <remarks>
    /// <b>For an existing dish the returned node is always the edited model
    /// overlaid onto a clone of <c>d.Raw ?? d.Base</c>; only a brand-new dish
    /// with neither <c>Raw</c> nor <c>Base</c> gets <see cref="Fresh"/> alone.
    /// Never return a freshly-constructed, key-incomplete node for an existing
    /// dish — it would silently drop every server-owned/schema-unknown key the
    /// model doesn't own.</b>
    /// </remarks>
    public static JsonObject ToMenuItemJson(EditableDish d, string createdAt, EditableDish? original = null)
    {
        // Raw wins over Base when both are set, so the edited dish is overlaid onto the most
        // recently loaded node rather than the baseline.
        var baseNode = d.Raw ?? d.Base;
        if (baseNode == null)
            return Fresh(d, createdAt); // brand-new dish
        // Overlay onto a clone so the caller's Raw or Base node is never mutated by the merge
        // below.
        var o = Wire.CloneObj(baseNode);

        JsonObject changes;
        if (original != null)
            changes = Delta(original, d);
        else
        {
            // Without an original there is no way to tell edited keys from untouched ones, so
            // every model-owned key is rewritten from Fresh.
            var fresh = Fresh(d, createdAt);
            // rebuild what we can, drop what the form genuinely omitted
            foreach (var k in OwnedKeys) if (!fresh.ContainsKey(k)) o.Remove(k);
            // Always written here, even when TrackStock is false, because Fresh omits inventory
            // for false and the overlay would otherwise leave a stale true in place.
            fresh["inventory"] = new JsonObject { ["trackStock"] = d.TrackStock };
            changes = fresh;
        }

        // A null value in changes means "remove the key", which is how Delta clears a field that
        // became unset; keys absent from changes are left untouched.
        foreach (var (k, v) in changes.ToList())
        {
            // A JSON null value is indistinguishable from a C# null here, so a key cannot be
            // written as an explicit JSON null through this path.
            if (v == null) { o.Remove(k); continue; }
            // inventory is OVERLAID, not replaced: the model only knows
            // trackStock, so a wholesale replace would wipe every server-only
            // inventory key (`_source`, …) the way the dish diff above
            // deliberately never does to top-level keys. A shallow per-key
            // overlay is the complete merge contract.
            if (k == "inventory" && v is JsonObject incoming)
            {
                // The existing inventory object is cloned first, so keys such as trackStock are
                // replaced while any sibling keys are kept.
                var merged = o[k] is JsonObject cur ? Wire.CloneObj(cur) : new JsonObject();
                foreach (var (ik, iv) in incoming) merged[ik] = Wire.Clone(iv);
                o[k] = merged; continue;
            }
            // Values are cloned because a JsonNode can have only one parent, and the changes node
            // still owns them.
            o[k] = Wire.Clone(v);
        }
        // Id always comes from the model, and createdAt is set only when missing, so an existing
        // creation time survives every save.
        o["id"] = d.Id;
        if (o["createdAt"] == null) o["createdAt"] = createdAt;
        return o;
    }

    /// <summary>The whole menu_item rebuilt from the model over an empty base.
    /// Optional fields and empty lists are omitted; <c>id</c>, <c>name</c>,
    /// <c>status</c>, <c>sortOrder</c> and <c>createdAt</c> are always
    /// written.</summary>
    internal static JsonObject Fresh(EditableDish d, string createdAt)
    {
        var o = new JsonObject
        {
            ["id"] = d.Id, ["name"] = d.Name,
        };
        // Empty collections and unset optionals are left out, which makes the no-original rebuild
        // drop their keys through OwnedKeys.
        if (d.NameTranslations.Count > 0) o["nameTranslations"] = Wire.MapJson(d.NameTranslations);
        if (d.NameLanguage != null) o["nameLanguage"] = d.NameLanguage;
        if (!string.IsNullOrWhiteSpace(d.Description)) o["description"] = d.Description;
        if (d.DescriptionTranslations.Count > 0) o["descriptionTranslations"] = Wire.MapJson(d.DescriptionTranslations);
        if (d.Price is double p) o["price"] = p;
        o["status"] = d.Status;
        o["sortOrder"] = d.SortOrder;
        if (d.ImageCount > 0) o["imageCount"] = d.ImageCount;
        if (d.ImageVersion is long v) o["imageVersion"] = v;
        if (d.ImagePath != null) o["imagePath"] = d.ImagePath;
        if (d.Tags.Count > 0) o["tags"] = Wire.StrArr(d.Tags);
        if (d.CookingTime is int ct) o["cookingTime"] = ct;
        if (d.Calories is double cal) o["calories"] = cal;
        if (d.Proteins is double pr) o["proteins"] = pr;
        if (d.Fats is double f) o["fats"] = f;
        if (d.Carbs is double c) o["carbs"] = c;
        if (d.VariantGroups.Count > 0) o["variantGroups"] = Wire.ArrOf(d.VariantGroups, g => g.ToJson());
        if (d.Addons.Count > 0) o["addons"] = Wire.ArrOf(d.Addons, a => a.ToJson());
        if (d.Components.Count > 0) o["components"] = Wire.ArrOf(d.Components, x => x.ToJson());
        if (d.ComboItems.Count > 0) o["comboItems"] = Wire.ArrOf(d.ComboItems, x => x.ToJson());
        // Only true is written; a false TrackStock yields no inventory key at all.
        if (d.TrackStock) o["inventory"] = new JsonObject { ["trackStock"] = true };
        if (d.Media.Count > 0) o["media"] = Wire.ArrOf(d.Media, m => m.ToJson());
        if (d.Availability is { } av) o["availability"] = av.ToJson();
        if (d.Pricing.Count > 0) o["pricing"] = Wire.ArrOf(d.Pricing, r => r.ToJson());
        if (d.Stoplist) o["stoplist"] = true;
        if (d.StoplistUntil != null) o["stoplistUntil"] = d.StoplistUntil;
        if (d.LocationPrices.Count > 0) o["locationPrices"] = Wire.MapJson(d.LocationPrices);
        // Fresh always writes createdAt, but ToMenuItemJson never copies it over an existing
        // value, because createdAt is not an owned key.
        o["createdAt"] = createdAt;
        return o;
    }

    /// <summary>
    /// These helpers return null for a null input, which marks the key for removal when the change
    /// list is applied.
    /// </summary>
    private static JsonNode? N(string? s) => s == null ? null : System.Text.Json.Nodes.JsonValue.Create(s);
    private static JsonNode? N(double? v) => v == null ? null : System.Text.Json.Nodes.JsonValue.Create((double)v);
    private static JsonNode? N(long? v) => v == null ? null : System.Text.Json.Nodes.JsonValue.Create((long)v);
    private static JsonNode? N(int? v) => v == null ? null : System.Text.Json.Nodes.JsonValue.Create((int)v);
    private static bool SameJson<T>(IReadOnlyList<T> a, IReadOnlyList<T> b, Func<T, JsonNode> f)
        => Wire.Same(Wire.ArrOf(a, f), Wire.ArrOf(b, f));

    /// <summary>The per-key <c>changes</c> object for an edited dish against
    /// <paramref name="old"/> (the dish as originally loaded). Only keys whose
    /// edited value differs from <paramref name="old"/>'s are set; keys left
    /// unset are kept as they are in the file, while a key set to null is
    /// removed from it.</summary>
    public static JsonObject Delta(EditableDish old, EditableDish @new)
    {
        var o = new JsonObject();
        if (old.Name != @new.Name) o["name"] = @new.Name;
        if (!Wire.SameMap(old.NameTranslations, @new.NameTranslations)) o["nameTranslations"] = Wire.MapJson(@new.NameTranslations);
        // A NameLanguage that becomes null is never written, so clearing it leaves the stored
        // value in place.
        if (old.NameLanguage != @new.NameLanguage && @new.NameLanguage != null) o["nameLanguage"] = @new.NameLanguage;
        // Description is set even when it is null, which removes the key, whereas Fresh omits a
        // description that is blank or only whitespace.
        if (old.Description != @new.Description) o["description"] = @new.Description;
        if (!Wire.SameMap(old.DescriptionTranslations, @new.DescriptionTranslations)) o["descriptionTranslations"] = Wire.MapJson(@new.DescriptionTranslations);
        if (old.Price != @new.Price) o["price"] = N(@new.Price);
        if (old.Status != @new.Status) o["status"] = @new.Status;
        if (old.SortOrder != @new.SortOrder) o["sortOrder"] = @new.SortOrder;
        if (old.ImageCount != @new.ImageCount) o["imageCount"] = @new.ImageCount;
        if (old.ImageVersion != @new.ImageVersion) o["imageVersion"] = N(@new.ImageVersion);
        if (old.ImagePath != @new.ImagePath) o["imagePath"] = N(@new.ImagePath);
        if (!old.Tags.SequenceEqual(@new.Tags)) o["tags"] = Wire.StrArr(@new.Tags);
        if (old.CookingTime != @new.CookingTime) o["cookingTime"] = N(@new.CookingTime);
        if (old.Calories != @new.Calories) o["calories"] = N(@new.Calories);
        if (old.Proteins != @new.Proteins) o["proteins"] = N(@new.Proteins);
        if (old.Fats != @new.Fats) o["fats"] = N(@new.Fats);
        if (old.Carbs != @new.Carbs) o["carbs"] = N(@new.Carbs);
        // Lists are compared by their JSON form, so two item lists count as equal whenever they
        // serialize to the same output.
        if (!SameJson(old.VariantGroups, @new.VariantGroups, g => g.ToJson())) o["variantGroups"] = Wire.ArrOf(@new.VariantGroups, g => g.ToJson());
        if (!SameJson(old.Addons, @new.Addons, a => a.ToJson())) o["addons"] = Wire.ArrOf(@new.Addons, a => a.ToJson());
        if (!SameJson(old.Components, @new.Components, c => c.ToJson())) o["components"] = Wire.ArrOf(@new.Components, c => c.ToJson());
        if (!SameJson(old.ComboItems, @new.ComboItems, c => c.ToJson())) o["comboItems"] = Wire.ArrOf(@new.ComboItems, c => c.ToJson());
        // Only trackStock is sent, and the inventory overlay merges it into the stored object.
        if (old.TrackStock != @new.TrackStock) o["inventory"] = new JsonObject { ["trackStock"] = @new.TrackStock };
        if (!SameJson(old.Media, @new.Media, m => m.ToJson())) o["media"] = Wire.ArrOf(@new.Media, m => m.ToJson());
        // An availability that becomes null is written as null, which removes the key.
        if (!Wire.Same(old.Availability?.ToJson(), @new.Availability?.ToJson()))
            o["availability"] = @new.Availability?.ToJson();
        if (!SameJson(old.Pricing, @new.Pricing, r => r.ToJson())) o["pricing"] = Wire.ArrOf(@new.Pricing, r => r.ToJson());
        if (old.Stoplist != @new.Stoplist) o["stoplist"] = @new.Stoplist;
        if (old.StoplistUntil != @new.StoplistUntil) o["stoplistUntil"] = N(@new.StoplistUntil);
        if (!Wire.SameMap(old.LocationPrices, @new.LocationPrices)) o["locationPrices"] = Wire.MapJson(@new.LocationPrices);
        return o;
    }
}
