/*
 * Reads the settings.deliveryConfig section of a profile JSON into view and draft records. It
 * checks a behaviour draft and turns the difference between two drafts into a partial JSON patch
 * that DeepMerge can apply to the profile. The helpers Num, IsTrue and Str return null, false or
 * an empty string for a missing node or a node of the wrong kind, so a sparse profile falls back
 * to defaults. FromProfile builds on BehaviorOf and ZonesOf. Patch runs Errors before Diff, so an
 * invalid draft never produces a patch.
 */
namespace Garvora.Business.Delivery;

using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Business.Locations;
using Garvora.Orders;

/// <summary>קריאה, בדיקה ובניית תיקון להגדרות המסירה: שיגור אוטומטי, אזורים, תעריפים ואישור מסירה (PoD).</summary>
public static class DeliveryConfigCodec
{
    /// <summary>deliveryConfig.autoDispatch.enabled</summary>
    public const string EnabledKey = "enabled";
    public const string OfferModeKey = "offerMode";
    public const string OfferSecKey = "offerSec";
    public const int OfferSecDefault = 45;
    /// <summary>
    /// Inclusive bounds. NormalizeOfferSec clamps to them and Errors flags values outside them.
    /// </summary>
    public static readonly (int, int) OfferSecRange = (20, 180);

    private static double? Num(JsonNode? raw)
    {
        var v = raw as JsonValue;
        // Only JSON numbers are accepted, so the string "45" gives null here; Nz is the variant
        // that also reads numeric strings.
        if (v is not { } j || j.GetValueKind() != System.Text.Json.JsonValueKind.Number) {
            return null;
        }
        var d = Wire.Num(j);
        // NaN and infinity become null, so callers only ever see finite numbers.
        return double.IsFinite(d) ? d : null;
    }

    private static bool IsTrue(JsonNode? raw)
    {
        return raw is JsonValue j && j.GetValueKind() == System.Text.Json.JsonValueKind.True;
    }

    private static string Str(JsonNode? raw)
    {
        // Non-string kinds give "", and trimming makes a whitespace-only value count as missing.
        return raw is JsonValue j && j.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? ((string?)j.GetValue<string>() ?? "").Trim() : "";
    }

    /// <summary>ריק → (null, false); מספר שלם → (n, false); אחרת → (null, true).</summary>
    public static (int?, bool) ParseIntField(string? text)
    {
        var s = (text ?? "").Trim();
        if (s.Length == 0) {
            return (null, false);
        }
        // Returns (null, true) for text like "12a" or for an overflow like "9999999999", which
        // tells an invalid entry apart from an empty one.
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? (n, false) : (null, true);
    }

    /// <summary>לא-מספר או אפס → null; אחרת קיטוע ו-clamp לטווח OfferSecRange.</summary>
    public static int? NormalizeOfferSec(JsonNode? raw)
    {
        var n = Num(raw);
        // Zero counts as unset, the same as a missing value.
        if (n is null or 0) {
            return null;
        }
        // Worked examples: 7.9 is truncated to 7 and clamped to 20, 500 becomes 180, and -5
        // becomes 20.
        return (int)Math.Clamp(Math.Truncate(n.Value), OfferSecRange.Item1, OfferSecRange.Item2);
    }

    private static IReadOnlyList<(double X, double Y)> PolygonOf(JsonNode? raw)
    {
        var list = new List<(double, double)>();
        foreach (JsonNode? pt in raw as JsonArray ?? []) {
            // Points with fewer than two elements or a non-numeric coordinate are skipped
            // silently, and elements after the second are ignored.
            if (pt is JsonArray { Count: >= 2 } xy
                && Num(xy[0]) is { } x && Num(xy[1]) is { } y) {
                list.Add((x, y));
            }
        }
        return list;
    }

    /// <summary>אזורי המסירה; אם אין, המצולע הישן zonePolygon כאזור יחיד.</summary>
    public static IReadOnlyList<DeliveryZoneView> ZonesOf(JsonObject? delivery)
    {
        int ord = 0;
        List<DeliveryZoneView> list = [];
        foreach (JsonNode? z in delivery?["zones"] as JsonArray ?? []) {
            // ord is incremented before the type check, so fallback ids follow array position. A
            // third entry with no id becomes "zone-3" even if an earlier entry was skipped.
            ord++;
            if (z is not JsonObject o) {
                continue;
            }
            string id = Str(o["id"]);
            // etaMinutes is cast, so it truncates toward zero. The last argument is false here and
            // true for the zonePolygon fallback.
            list.Add(new DeliveryZoneView(
                id.Length > 0 ? id : "zone-" + ord,
                Str(o["name"]),
                PolygonOf(o["polygon"]),
                Num(o["deliveryFee"]),
                Num(o["minOrder"]),
                Num(o["etaMinutes"]) is { } e ? (int)e : null,
                IsTrue(o["disabled"]),
                false));
        }
        // The legacy polygon is used only when zones yields no object entries at all.
        if (list.Count > 0) {
            return list;
        }
        IReadOnlyList<(double, double)> flat = PolygonOf(delivery?["zonePolygon"]);
        // A legacy polygon with no valid points gives an empty list, not a zone with an empty
        // outline.
        return flat.Count > 0
            ? [new DeliveryZoneView("zonePolygon", "", flat, null, null, null, false, true)]
            : [];
    }

    public static DeliveryBehaviorDraft BehaviorOf(JsonObject raw)
    {
        JsonObject? settings = raw["settings"] as JsonObject;
        JsonObject? cfg = settings?["deliveryConfig"] as JsonObject;
        JsonObject? ad = cfg?["autoDispatch"] as JsonObject;
        JsonObject? pod = cfg?["proofOfDelivery"] as JsonObject;

        // offerMode is read as a JSON boolean. The PoD modes get the defaults "off" and "optional"
        // through PodModes.Normalize.
        return new(
            IsTrue(ad?[EnabledKey]),
            DispatchSettingsCodec.FromProfile(raw),
            IsTrue(ad?[OfferModeKey]),
            NormalizeOfferSec(ad?[OfferSecKey]),
            PodModes.Normalize(pod?["pin"], "off"),
            PodModes.Normalize(pod?["photo"], "optional"));
    }

    /// <summary>תצוגת הגדרות המסירה מתוך הפרופיל.</summary>
    public static DeliveryConfigView FromProfile(JsonObject raw)
    {
        JsonObject? settings = raw["settings"] as JsonObject;
        JsonObject? cfg = settings?["deliveryConfig"] as JsonObject;
        JsonObject? del = cfg?["delivery"] as JsonObject;
        JsonObject? pricing = del?["deliveryPricing"] as JsonObject;
        // The anchor prefers restaurantLocation lat/lng, which must be numbers. It falls back to
        // top-level latitude/longitude, which may also be numeric strings. (0,0) counts as missing
        // in both cases.
        JsonObject? loc = cfg?["restaurantLocation"] as JsonObject;

        (double X, double Y)? anchor = Pair(Num(loc?["lat"]), Num(loc?["lng"]))
            ?? Pair(Nz(raw["latitude"]), Nz(raw["longitude"]));

        // Delivery counts as enabled if either settings.deliveryEnabled or delivery.enabled is
        // JSON true.
        return new(
            BehaviorOf(raw),
            ZonesOf(del),
            new DeliveryTariffView(
                Num(del?["baseFee"]),
                Num(del?["freeFrom"]),
                Num(del?["minOrder"]),
                Num(del?["radiusKm"]),
                Num(del?["etaMinutes"]) is { } eta ? (int)eta : null,
                IsTrue(pricing?[EnabledKey]),
                Num(pricing?["perKm"]),
                Num(pricing?["maxKm"])),
            IsTrue(settings?["deliveryEnabled"]) || IsTrue(del?[EnabledKey]),
            anchor);
    }

    /// <summary>זוג קואורדינטות; (0,0) נחשב חסר.</summary>
    internal static (double, double)? Pair(double? lat, double? lng)
    {
        // (0, 34.8) is kept, while (0, 0) or a missing coordinate gives null.
        return lat is { } a && lng is { } b && (a != 0 || b != 0) ? (a, b) : null;
    }

    /// <summary>מספר או מחרוזת מספרית; אחרת null.</summary>
    internal static double? Nz(JsonNode? n)
    {
        // For example, "32.1" gives 32.1 and "abc" gives null.
        return Num(n) is { } d ? d : double.TryParse(Str(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>השדות השגויים: שגיאות השיגור, offerSec מחוץ לטווח ומצבי PoD לא מוכרים.</summary>
    public static IReadOnlySet<string> Errors(DeliveryBehaviorDraft d)
    {
        var errs = new HashSet<string>(DispatchSettingsCodec.Errors(d.D));
        // A null OfferSec is not an error. Values from NormalizeOfferSec are already in range, so
        // this only catches drafts edited outside it.
        if (d.OfferSec is { } sec && (sec < OfferSecRange.Item1 || sec > OfferSecRange.Item2)) {
            errs.Add(OfferSecKey);
        }
        if (!PodModes.All.Contains(d.PodPin)) {
            errs.Add("pin");
        }
        if (!PodModes.All.Contains(d.PodPhoto)) {
            errs.Add("photo");
        }
        return errs;
    }

    /// <summary>ההפרש בין שתי טיוטות כ-deliveryConfig חלקי. null = לא השתנה.</summary>
    public static JsonObject? Diff(DeliveryBehaviorDraft old, DeliveryBehaviorDraft @new)
    {
        // Starts from the dispatch-settings diff, or an empty object when dispatch did not change.
        JsonObject delivery = DispatchSettingsCodec.Diff(old.D, @new.D) ?? [];
        JsonObject auto = delivery["autoDispatch"] as JsonObject ?? [];
        // autoDispatch is removed and added back only when it has entries, so the patch never
        // carries an empty autoDispatch object.
        delivery.Remove("autoDispatch");
        if (old.AutoDispatch != @new.AutoDispatch) {
            auto[EnabledKey] = @new.AutoDispatch;
        }
        if (old.OfferMode != @new.OfferMode) {
            auto[OfferModeKey] = @new.OfferMode;
        }
        if (old.OfferSec != @new.OfferSec) {
            // A cleared OfferSec writes JSON null, which DeepMerge treats as deleting the key.
            auto[OfferSecKey] = @new.OfferSec is { } v ? JsonValue.Create(v) : null;
        }
        if (auto.Count > 0) {
            delivery["autoDispatch"] = auto;
        }

        JsonObject pod = [];
        if (old.PodPin != @new.PodPin) {
            pod["pin"] = @new.PodPin;
        }
        if (old.PodPhoto != @new.PodPhoto) {
            pod["photo"] = @new.PodPhoto;
        }
        if (pod.Count > 0) {
            delivery["proofOfDelivery"] = pod;
        }
        // null means neither dispatch, auto-dispatch nor PoD fields changed.
        return delivery.Count > 0 ? delivery : null;
    }

    /// <summary>תיקון settings.deliveryConfig; null אם יש שגיאות או שאין שינוי.</summary>
    public static JsonObject? Patch(DeliveryBehaviorDraft old, DeliveryBehaviorDraft @new)
    {
        if (Errors(@new).Count > 0) {
            return null;
        }
        var diff = Diff(old, @new);
        // The diff is wrapped in settings.deliveryConfig, so the patch has the same shape as the
        // profile passed to DeepMerge.
        return diff is null ? null : new() { ["settings"] = new JsonObject { ["deliveryConfig"] = diff } };
    }

    /// <summary>מיזוג עמוק: null מוחק מפתח, אובייקטים ממוזגים, כל השאר מוחלף.</summary>
    public static JsonObject DeepMerge(JsonObject @base, JsonObject patch)
    {
        // The base is cloned, so neither input is changed.
        var merged = (JsonObject)@base.DeepClone();
        foreach ((string key, JsonNode? v) in patch) {
            if (v is null) {
                merged.Remove(key);
                continue;
            }
            // Only object-into-object merges recursively; arrays and scalars are replaced whole.
            // The patch value is cloned because a JsonNode can belong to only one parent.
            merged[key] = v is JsonObject o && merged[key] is JsonObject inner ? DeepMerge(inner, o) : v.DeepClone();
        }
        return merged;
    }
}
