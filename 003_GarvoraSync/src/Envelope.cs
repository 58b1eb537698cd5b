/*
 * Serializes a sync command into deterministic JSON text. Fields are appended in a fixed order
 * through OrderedJsonObject, nested objects are built as text and spliced in raw, and the fact
 * payload goes through JsonText.Write. Header turns that text into base64url, and IsoUtc supplies
 * the fixed timestamp form.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garvora.Sync;

public static class Envelope
{
    public const int Version = 1;

    /// <summary>Builds the canonical envelope (fixed field order) and returns its UTF-8 JSON text.</summary>
    public static string Build(
        string operationId,
        string type,
        CommandActor? actor,
        CommandDevice device,
        IReadOnlyDictionary<string, string> scope,
        string? baseVersion,
        long createdAtMs,
        long seq,
        IReadOnlyList<string> deps,
        System.Text.Json.Nodes.JsonObject? fact)
    {
        var root = new OrderedJsonObject();
        // Written raw so the version appears as the number 1, not the string "1".
        root.PutRaw("v", Version.ToString(CultureInfo.InvariantCulture));
        root.Put("operationId", operationId);
        root.Put("type", type);
        if (actor != null)
        {
            var actorObj = new OrderedJsonObject();
            actorObj.Put("ownerId", actor.OwnerId);
            actorObj.Put("sub", actor.Sub);
            if (actor.RoleId != null) actorObj.Put("roleId", actor.RoleId);
            root.PutRaw("actor", actorObj.Text);
        }
        var deviceObj = new OrderedJsonObject();
        deviceObj.Put("installationId", device.InstallationId);
        deviceObj.Put("surface", device.Surface);
        deviceObj.Put("appVersion", device.AppVersion);
        root.PutRaw("device", deviceObj.Text);

        var scopeObj = new OrderedJsonObject();
        // Keys are sorted ordinally so the same dictionary always yields the same text, whatever
        // its enumeration order; for example, keys "b" and "A" come out as "A" then "b".
        foreach (var key in scope.Keys.OrderBy(k => k, StringComparer.Ordinal)) scopeObj.Put(key, scope[key]);
        root.PutRaw("scope", scopeObj.Text);

        // baseVersion is always present; when absent it is the JSON literal null rather than an
        // omitted key.
        if (baseVersion != null) root.Put("baseVersion", baseVersion);
        else root.PutRaw("baseVersion", "null");

        // The timestamp is formatted with millisecond precision, so 0 becomes
        // "1970-01-01T00:00:00.000Z".
        root.Put("createdAt", IsoUtc(createdAtMs));
        root.PutRaw("seq", seq.ToString(CultureInfo.InvariantCulture));
        // Unlike baseVersion, deps and grant are left out entirely when empty; grant is read from
        // the actor, so it only appears when an actor is given.
        if (deps.Count > 0)
            root.PutRaw("deps", "[" + string.Join(",", deps.Select(JsonText.Quote)) + "]");
        if (!string.IsNullOrEmpty(actor?.Grant)) root.Put("grant", actor!.Grant);
        if (fact != null) root.PutRaw("fact", JsonText.Write(fact));
        return root.Text;
    }

    public static string Header(string envelopeJson)
        => Base64Url.Encode(System.Text.Encoding.UTF8.GetBytes(envelopeJson));

    /// <summary>UTC instant as milliseconds, formatted in the canonical fixed 3-decimal form.</summary>
    public static string IsoUtc(long ms)
        => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
