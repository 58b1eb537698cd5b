using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Core.Models;

/// <summary>Pure logic for POS custom order types.
/// A CUSTOM type is a label + base behavior; <see cref="PosOrderTypes.BaseOf(string?)"/> maps any
/// type string to its base behavior.</summary>
public static partial class PosOrderTypes
{
    public const string DineIn = "dine-in";
    public const string Pickup = "pickup";
    public const string Delivery = "delivery";

    /// <summary>Cap on custom types per location (pills + editor bound).</summary>
    public const int Max = 20;
    public const int NameMax = 40;

    /// <summary>Prefix for a custom type's dropdown VALUE: the picked option is
    /// <c>custom:&lt;id&gt;</c>, so the native select carries it and picking becomes
    /// "pill selected" in one assignment. Values without it are base keys.</summary>
    public const string CustomPrefix = "custom:";

    [GeneratedRegex("[^A-Za-z0-9_-]")]
    private static partial Regex IdJunk();

    /// <summary>The base behavior of a (possibly custom) type string. Unknown/legacy → DineIn so
    /// old rows keep behaving exactly as before.</summary>
    public static string BaseOf(string? s) => s is Pickup or Delivery ? s : DineIn;

    public static string BaseOf(JsonNode? v) => BaseOf(Str(v));

    private static string? Str(JsonNode? e)
        => e is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private static string Take(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// Strips every character outside letters, digits, underscore and hyphen, then keeps at most
    /// 24; e.g. " my type! " becomes "mytype".
    /// </summary>
    public static string CleanId(string? v)
        => Take(IdJunk().Replace((v ?? "").Trim(), ""), 24);

    /// <summary>Validate the raw <c>customOrderTypes</c> JSON array leniently: coerce each row,
    /// drop malformed/blank entries and repeated ids (first one wins), and cap at
    /// <see cref="Max"/>. Order = the stored order; a row with <c>active: false</c> is kept
    /// but marked inactive.</summary>
    public static IReadOnlyList<PosCustomOrderType> ReadOrderTypes(JsonNode? raw)
    {
        // Anything other than a JSON array (null, object, string) yields an empty list rather than
        // an error.
        if (raw is not JsonArray arr) return [];
        var list = new List<PosCustomOrderType>();
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            // Ids are compared after cleaning, so " a b " and "ab" collide and the first one wins.
            var id = CleanId(Str(o["id"]));
            var name = Take(Str(o["name"])?.Trim() ?? "", NameMax);
            // The duplicate check runs last so a row with a blank name never claims its id; a
            // later valid row with that id still gets in.
            if (id.Length == 0 || name.Length == 0 || !seen.Add(id))
                continue;
            // Only a literal JSON false marks a row inactive; a missing, null, string or numeric
            // "active" leaves it active.
            var inactive = o["active"] is JsonValue av && av.GetValueKind() == JsonValueKind.False;
            list.Add(new PosCustomOrderType(id, name, BaseOf(o["base"]), !inactive));
            // Rows are capped after filtering, so dropped rows do not count toward Max.
            if (list.Count >= Max) break;
        }
        return list;
    }

    /// <summary>Pill/dropdown rows only, in the stored order — inactive customs are left out.</summary>
    public static IReadOnlyList<PosCustomOrderType> ActiveOrderTypes(
        IReadOnlyList<PosCustomOrderType> types)
    {
        return [.. (types ?? []).Where(t => t.Active)];
    }

    /// <summary>The dropdown `value` for a selection: the BASE key, or `custom:&lt;id&gt;` when a
    /// custom type is selected.</summary>
    public static string ChoiceValue(string @base, PosCustomOrderType? custom)
        => custom is null ? @base : CustomPrefix + custom.Id;

    /// <summary>A dropdown `value` (a BASE key, or `custom:&lt;id&gt;` for a custom pill)
    /// decoded into the pair the rest of the system stores on the order.</summary>
    public static PosOrderTypeChoice ParseOrderTypeChoice(string value, IReadOnlyList<PosCustomOrderType>? types)
    {
        if (value.StartsWith(CustomPrefix, System.StringComparison.Ordinal))
        {
            var id = value[CustomPrefix.Length..];
            var t = (types ?? []).FirstOrDefault(t => t.Id == id);
            // An id that no longer exists falls back to DineIn with no custom type attached.
            return new PosOrderTypeChoice(t?.Base ?? DineIn, t);
        }
        // Any non-prefixed value goes through BaseOf, so an unknown key selects DineIn.
        return new PosOrderTypeChoice(BaseOf(value), null);
    }


    /// <summary>The (orderTypeId, orderTypeName) pair to stamp for a chosen custom type
    /// (both empty when it's a base type).</summary>
    public static (string Id, string Name) OrderTypeFields(PosCustomOrderType? custom)
        => custom is null ? ("", "") : (custom.Id, custom.Name);

    /// <summary>The custom type a SAVED order carries, for preselecting its custom pill on
    /// load: the location's CURRENT type matching its orderTypeId; else (id deleted since)
    /// an inactive transient of its own base using the stored orderTypeName.
    /// Null = no custom id to restore.</summary>
    public static PosCustomOrderType? LoadedOrderType(
        string orderType, string orderTypeId, string orderTypeName,
        IReadOnlyList<PosCustomOrderType>? types)
    {
        var id = CleanId(orderTypeId);
        // A stored id that cleans to empty means no custom type to restore.
        if (id.Length == 0) return null;
        var live = (types ?? []).FirstOrDefault(t => t.Id == id);
        if (live is not null) return live;
        var name = orderTypeName?.Trim() ?? "";
        // The transient stays inactive so ActiveOrderTypes never lists it as a pill; without a
        // stored name there is nothing to show, so null.
        return name.Length == 0 ? null : new PosCustomOrderType(id, name, BaseOf(orderType), false);
    }
    public static PosCustomOrderType? LoadedOrderType(JsonObject? order,
        IReadOnlyList<PosCustomOrderType>? types)
        => LoadedOrderType(Str(order?["orderType"]), Str(order?["orderTypeId"]), Str(order?["orderTypeName"]), types);

    /// <summary>The selected custom type when it belongs to the selected BASE (else null = a
    /// plain base type is selected).</summary>
    public static PosCustomOrderType? CustomTypeForBase(PosCustomOrderType? custom, string @base)
        => custom?.Base == @base ? custom : null;

    /// <summary>The native dropdown's custom options: the location's ACTIVE customs whose base
    /// is not delivery, PLUS the current selection (when it is not a delivery type and not
    /// already listed), so the select can name it.</summary>
    public static IReadOnlyList<PosCustomOrderType> NativeCustomChoices(
        IReadOnlyList<PosCustomOrderType> types, PosCustomOrderType? current)
    {
        // Delivery customs are never offered in the native dropdown.
        var choices = ActiveOrderTypes(types).Where(t => t.Base != Delivery).ToList();
        // The current selection is appended at the end so a deleted or inactive type can still be
        // named, but only once.
        if (current is not null && current.Base != Delivery && choices.All(t => t.Id != current.Id))
            choices.Add(current);
        return choices;
    }

    /// <summary>
    /// Delivery is the only base reported as locked.
    /// </summary>
    public static bool Locked(string @base) => @base == Delivery;
}
