using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Business.Delivery;

/// <summary>Per-zone on/off. Pure: the read-model per-zone flags serve
/// UI/summary only; mutation is a narrow merge over freshly-fetched json.</summary>
public static class DeliveryZoneToggle
{
    public const string DisabledKey = "disabled";

    private static string Str(JsonNode? raw)
        => raw is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? (v.GetValue<string>() ?? "").Trim() : "";

    public static bool IsDisabled(JsonObject zone)
        => zone[DisabledKey] is JsonValue v
           && v.GetValueKind() == JsonValueKind.True;

    public static JsonArray? RawZones(JsonObject profile)
        => ((profile["settings"] as JsonObject)?["deliveryConfig"] as JsonObject)
            ?["delivery"] is JsonObject delivery
                ? delivery["zones"] as JsonArray : null;

    private static DeliveryZoneView ViewOf(JsonObject o, int index)
    {
        // The zone is cloned because a JSON node can belong to only one parent, and the codec
        // decodes it on its own.
        var mini = new JsonObject
            { ["zones"] = new JsonArray(o.DeepClone()) };
        var view = DeliveryConfigCodec.ZonesOf(mini)[0];
        // A blank-id zone gets a positional id: index 0 yields "zone-1". Locate compares against
        // this id, so the view must carry the same one.
        return Str(o["id"]).Length == 0
            ? view with { Id = $"zone-{index + 1}" }
            : view;
    }

    /// <summary>Index of the unique live zone equal to <paramref name="zone"/>:
    /// null = missing, -1 = >1 equal (ambiguity abort, none written).</summary>
    public static int? Locate(JsonArray arr, DeliveryZoneView zone)
    {
        var hits = new List<int>();
        for (var i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JsonObject o) continue;
            var id = Str(o["id"]);
            // A non-empty id is itself the identity → exact match.
            // Only a blank-id zone falls back to full-content compare.
            if (id.Length > 0
                    ? id == zone.Id
                    : ViewOf(o, i) is var live
                      && live.Id == zone.Id && live.Name == zone.Name
                      && live.Polygon.SequenceEqual(zone.Polygon))
                hits.Add(i);
        }
        // -1 tells the caller to abort: several zones match and none may be written.
        return hits.Count switch { 0 => null, 1 => hits[0], _ => -1 };
    }

    public static JsonObject WithFlag(JsonObject zone, bool enabled)
    {
        var clone = (JsonObject)zone.DeepClone();
        // Enabling removes the key instead of writing false; only a literal true reads as
        // disabled.
        if (enabled) clone.Remove(DisabledKey);
        else clone[DisabledKey] = true;
        return clone;
    }

    public abstract record Plan
    {
        /// <summary>
        /// The private constructor limits plans to the nested cases.
        /// </summary>
        private Plan() { }

        public sealed record Write(JsonObject Patch, JsonObject ProfileAfter,
            bool AllZonesOff) : Plan;
        public sealed record AlreadySet : Plan;
        public sealed record NotFound : Plan;
        public sealed record Ambiguous : Plan;
        public sealed record Unsupported : Plan;
    }

    public static Plan PlanFor(JsonObject fresh, DeliveryZoneView zone,
        bool enabled)
    {
        // Legacy zones must never mutate — there is no single
        // authoritative row to flip.
        if (zone.Legacy) return new Plan.Unsupported();
        // A profile without the zones path reads as not found.
        var arr = RawZones(fresh);
        if (arr is null) return new Plan.NotFound();
        var loc = Locate(arr, zone);
        if (loc is null) return new Plan.NotFound();
        if (loc == -1) return new Plan.Ambiguous();
        // Locate returns only indices of object entries, so this cast holds.
        var raw = (JsonObject)arr[loc.Value]!;
        // A missing or non-true flag means enabled, so a request for the state the zone already
        // has writes nothing.
        if (IsDisabled(raw) == !enabled) return new Plan.AlreadySet();
        // Zone-local flip: only the single target index is rebuilt;
        // siblings keep their original JSON nodes verbatim (no codec
        // roundtrip).
        var newZones = new JsonArray();
        for (var i = 0; i < arr.Count; i++)
            newZones.Add(i == loc.Value ? WithFlag(raw, enabled)
                : arr[i]?.DeepClone());
        var patch = new JsonObject
        {
            ["settings"] = new JsonObject
            {
                ["deliveryConfig"] = new JsonObject
                {
                    ["delivery"] = new JsonObject { ["zones"] = newZones },
                },
            },
        };
        // Entries that are not objects are skipped; an empty or object-free list never counts as
        // all off, so no confirmation is asked.
        var allOff = newZones.OfType<JsonObject>().ToList() is { Count: > 0 } l
            && newZones.All(n => n is not JsonObject o || IsDisabled(o));
        return new Plan.Write(patch,
            DeliveryConfigCodec.DeepMerge(fresh, patch), allOff);
    }

    /// <summary>Immediate read-model reflection ONLY — never
    /// drives the merge mutation.</summary>
    public static DeliveryConfigView Optimistic(DeliveryConfigView view,
        string zoneId, bool enabled)
        => view with
        {
            Zones = view.Zones.Select(z => z.Id == zoneId && !z.Legacy
                ? z with { Disabled = !enabled } : z).ToList(),
        };

    /// <summary>Single owner of the last-zone guard decision: confirm only
    /// when switching a zone off would leave every zone off. Pure: no
    /// server write on this path.</summary>
    public static bool NeedsLastZoneConfirm(Plan plan, bool enabled)
        => !enabled && plan is Plan.Write { AllZonesOff: true };

    /// <summary>Effective fallback tariff shown when the last zone goes off.</summary>
    public sealed record FallbackTariff(
        bool Distance, double? Fee, double? RadiusKm);

    public static FallbackTariff FallbackTariffOf(DeliveryTariffView t)
        => new(t.DistancePricing,
            t.DistancePricing ? null : t.BaseFee,
            // maxKm 0 == "no radius limit" → never a finite radius cap.
            new[] { t.RadiusKm, t.DistancePricing ? t.MaxKm : null }
                .Where(v => v is > 0).Select(v => v!.Value).ToList() is { Count: > 0 } rs
                    ? rs.Min() : null);

    /// <summary>Builds the last-zone-off message from catalog strings only.</summary>
    public static string LastZoneOffMessage(ZoneToggleText s,
        FallbackTariff f, Func<double, string> money)
    {
        // A null or zero fee shows the free-delivery text.
        var tariff = f.Distance
            ? s.LastOffKm
            : f.Fee is { } fee && fee > 0 ? money(fee) : s.LastOffFree;
        // Whole kilometres stay plain integers; others get one decimal,
        // culture-invariant.
        var radius = f.RadiusKm is { } km
            ? s.LastOffRadius.Replace("{km}",
                km % 1 == 0 ? ((long)km).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : km.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            : "";
        return s.LastOffText
            .Replace("{tariff}", tariff, StringComparison.Ordinal)
            .Replace("{radius}", radius, StringComparison.Ordinal);
    }

    /// <summary>Last-zone shutoff end state: every zone is off after the
    /// optimistic flip. A view holding any legacy zone never counts as
    /// all off.</summary>
    public static bool AllOff(DeliveryConfigView view)
        => view.Zones.Count > 0
           && view.Zones.All(z => !z.Legacy)
           && view.Zones.All(z => z.Disabled);
}
