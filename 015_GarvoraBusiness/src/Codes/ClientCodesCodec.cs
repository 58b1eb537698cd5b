/*
 * Converts between the shared codes.json document and ClientCode records, and builds the JSON
 * objects that the repository writes as change signals. Reading goes through Build, which keeps
 * only entries whose type is the string "Client", sorts them and leaves each entry's JSON node in
 * Raw. Writing goes through NewCodeValue, MergedCodeValue and ReorderChanges, and
 * BuildSignalPayload wraps their results. Short base36 code ids are derived from a SHA-256 hash.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Codes;
public static class ClientCodesCodec
{
    public const string Base36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    public const string Base36Lower = "0123456789abcdefghijklmnopqrstuvwxyz";
    public static string CodesKey(string sub) => $"users/{sub}/codes.json";
    /// <summary>
    /// Each signal lands in its own file beside codes.json, named by the supplied unique id.
    /// </summary>
    public static string SignalPath(string sub, string uniqueId) => $"users/{sub}/{uniqueId}.codes.json";

    public static JsonObject BuildSignalPayload(JsonObject changes, IReadOnlyList<string> deletions,
                                                long timestamp, string changeId, string updatedAtIso)
    {
        var p = new JsonObject { ["changes"] = changes, ["changeIds"] = new JsonArray(changeId),
                                 ["timestamp"] = timestamp, ["updatedAt"] = updatedAtIso };
        // The deletions key is written only when there is something to delete, while changeIds
        // always holds exactly the one change id.
        if (deletions.Count > 0) p["deletions"] = Wire.StrArr(deletions);
        return p;
    }

    public static JsonObject NewCodeValue(string name, string locationId, int sortOrder, string createdAtIso,
        bool serviceFeeEnabled, double serviceFeeValue, string serviceFeeType, bool menuLanguagesEnabled)
    {
        var v = new JsonObject { ["name"] = name, ["locationId"] = locationId, ["type"] = "Client",
            ["createdAt"] = createdAtIso, ["sortOrder"] = sortOrder, ["isActive"] = true };
        // Fee and menu-language fields are added only when switched on. ParseCode reads their
        // absence as disabled, with type "fixed" and value zero.
        if (serviceFeeEnabled)
        { v["serviceFeeEnabled"] = true; v["serviceFeeValue"] = serviceFeeValue; v["serviceFeeType"] = serviceFeeType; }
        if (menuLanguagesEnabled) v["menuLanguagesEnabled"] = true;
        return v;
    }

    public static JsonObject MergedCodeValue(JsonObject? raw, string prevLocationId, string name, string locationId,
        bool serviceFeeEnabled, double serviceFeeValue, string serviceFeeType, bool menuLanguagesEnabled)
    {
        // Starting from a copy of the raw entry keeps fields this method does not set, such as
        // menuSelection or usageCount. Every fee and language field is then written explicitly,
        // including false.
        var v = raw is null ? new JsonObject() : Wire.CloneObj(raw);
        v["name"] = name; v["locationId"] = locationId; v["type"] = "Client";
        v["serviceFeeEnabled"] = serviceFeeEnabled; v["serviceFeeValue"] = serviceFeeValue;
        v["serviceFeeType"] = serviceFeeType; v["menuLanguagesEnabled"] = menuLanguagesEnabled;
        // prevLocationId is recorded only when the code moves to a different location.
        if (locationId != prevLocationId) v["prevLocationId"] = prevLocationId;
        return v;
    }

    /// <summary>Reorder = те же codes с новыми sortOrder и type:Client.</summary>
    public static JsonObject ReorderChanges(IReadOnlyList<ClientCode> ordered)
    {
        var changes = new JsonObject();
        for (int i = 0; i < ordered.Count; i++)
        {
            // Raw still belongs to the parsed codes tree, and System.Text.Json will not attach a
            // node that already has a parent. Each entry therefore goes through Wire.CloneObj
            // before it is placed in changes.
            var v = ordered[i].Raw is { } raw ? Wire.CloneObj(raw) : new JsonObject();
            // sortOrder becomes the list index, so the first code gets 0, the second 1, and so on.
            v["type"] = "Client"; v["sortOrder"] = i;
            changes[ordered[i].Id] = v;
        }
        return changes;
    }

    public static string EncodeBase36(ReadOnlySpan<byte> bytes)
    {
        var sb = new StringBuilder();
        // Each byte yields two characters, low digit first. For example, byte 200 gives 200 % 36 =
        // 20 ('K') then 200 / 36 = 5 ('5'), so "K5". Because a byte is at most 255, the second
        // character is always 0–7.
        foreach (var b in bytes) { sb.Append(Base36[b % 36]); sb.Append(Base36[b / 36 % 36]); }
        return sb.ToString();
    }

    /// <summary>
    /// Only uppercase base36 characters pass, so a lowercase letter makes the id invalid.
    /// </summary>
    public static bool IsValidCodeId(string id) => id.Length >= 4 && id.All(c => Base36.Contains(c));

    // Плановый code id: первые 2 байта sha256("{sub}-{nowMs}-{random8hex}-{attempt}") → base36 → первые 4.
    public static string CandidateId(string sub, long nowMs, ReadOnlySpan<byte> random8, int attempt)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes($"{sub}-{nowMs}-{Convert.ToHexStringLower(random8)}-{attempt}"));
        // Two hash bytes encode to exactly four characters, so the substring keeps all of them.
        // The second and fourth characters are limited to 0–7.
        return EncodeBase36(h.AsSpan(0, 2)).Substring(0, 4);
    }

    /// <summary>
    /// Only a JSON string counts. A number, boolean or missing key yields null, so the defaults in
    /// ParseCode apply.
    /// </summary>
    private static string? StrictStr(JsonObject o, string k) =>
        o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>⚠️ codes.json общий для SPA и агента. type не выводим, неизвестные поля выживают clone-ом в Raw.</summary>
    public static IReadOnlyList<ClientCode> Build(string? codesRaw, string? profileRaw)
    {
        // A null or unparsable codes document yields an empty list instead of an error.
        if (codesRaw is null || Parse(codesRaw) is not JsonObject codes) return [];
        // Location names come from the profile's locations object, keyed by location id. Without a
        // readable profile, LocationName stays null.
        var names = profileRaw is null ? null : (Parse(profileRaw) as JsonObject)?["locations"] as JsonObject;
        // OrderBy is stable, so codes with equal sortOrder keep their file order. Codes without a
        // sortOrder go last by way of int.MaxValue.
        return codes.Where(kv => kv.Value is JsonObject o && StrictStr(o, "type") == "Client")
                    .Select(kv => ParseCode(kv.Key, (JsonObject)kv.Value!, names))
                    .OrderBy(c => c.SortOrder ?? int.MaxValue).ToList();
    }

    /// <summary>
    /// Only JsonException is swallowed here.
    /// </summary>
    private static JsonNode? Parse(string raw) { try { return JsonNode.Parse(raw); } catch (JsonException) { return null; } }
    /// <summary>
    /// Collects every top-level key regardless of type, so ids held by non-Client entries are
    /// reported too.
    /// </summary>
    public static IReadOnlyList<string> AllIds(string? codesRaw) =>
        Parse(codesRaw ?? "") is JsonObject o ? o.Select(kv => kv.Key).ToList() : [];

    /// <summary>
    /// An empty changes object passes this check, which lets a pure deletion through.
    /// </summary>
    public static bool OnlyClientChanges(System.Text.Json.Nodes.JsonObject changes)
        => changes.All(kv => kv.Value is System.Text.Json.Nodes.JsonObject o && StrictStr(o, "type") == "Client");

    internal static ClientCode ParseCode(string id, JsonObject v, JsonObject? names)
    {
        var loc = StrictStr(v, "locationId") ?? "";
        string? locName = (names?[loc] as JsonObject) is { } ln ? StrictStr(ln, "name") : null;
        var ms = v["menuSelection"] as JsonObject;
        // A code has a custom menu when menuSelection names a non-blank customMenuId or lists at
        // least one category or dish id.
        bool hasCustom = ms is not null &&
            (!string.IsNullOrWhiteSpace(StrictStr(ms, "customMenuId")) ||
             ((ms["categoryIds"] as JsonArray)?.Count ?? 0) + ((ms["dishIds"] as JsonArray)?.Count ?? 0) > 0);
        // Raw is the entry node itself, not a copy, and the writers above clone it before setting
        // any field.
        return new ClientCode
        {
            Id = id,
            Name = StrictStr(v, "name") ?? id,
            LocationId = loc,
            LocationName = locName,
            CreatedAt = StrictStr(v, "createdAt"),
            SortOrder = Wire.Int(v, "sortOrder"),
            ServiceFeeEnabled = Wire.BoolN(v, "serviceFeeEnabled") ?? false,
            ServiceFeeValue = Wire.Dbl(v, "serviceFeeValue") ?? 0,
            ServiceFeeType = StrictStr(v, "serviceFeeType") ?? "fixed",
            MenuLanguagesEnabled = Wire.BoolN(v, "menuLanguagesEnabled") ?? false,
            HasCustomMenu = hasCustom,
            HasDeliveryOverride = v["deliveryConfigOverride"] is JsonObject,
            IsActive = Wire.BoolN(v, "isActive") ?? true,
            UsageCount = Wire.Int(v, "usageCount") ?? 0,
            Raw = v,
        };
    }
}
