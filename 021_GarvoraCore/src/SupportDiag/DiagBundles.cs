/*
 * Assembles a support diagnostics bundle as a JSON object and then serializes it under a byte
 * limit. Build checks the kind, scrubs the caller's state through DiagScrub, collects app,
 * context, journal, log and metric data, and leaves an empty "truncated" object. Fit works on a
 * deep copy. It trims the oldest log lines, then the oldest journal entries, then all metrics, and
 * finally the state, recording in "truncated" how much was dropped. Sizes are measured in UTF-8
 * bytes throughout.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Core.SupportDiag;

public static class DiagBundles
{
    /// <summary>
    /// Gives second precision in UTC with a literal Z suffix. The invariant culture keeps the
    /// digits and separators fixed whatever the thread culture is.
    /// </summary>
    public static string IsoUtc(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Counts UTF-8 bytes, not characters, so the limits in DiagContract are checked as byte sizes.
    /// </summary>
    public static int Utf8(string s) => Encoding.UTF8.GetByteCount(s);

    /// <summary>
    /// JSON has no NaN or Infinity, so non-finite floats become null. Short, byte and uint are
    /// widened to long. An existing node is deep-cloned because a JsonNode can belong to only one
    /// parent. Any other type falls back to its invariant string form.
    /// </summary>
    public static JsonNode? Value(object? v) => v switch
    {
        null => null,
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        int i => JsonValue.Create(i),
        long i => JsonValue.Create(i),
        double d => double.IsFinite(d) ? JsonValue.Create(d) : null,
        float f => float.IsFinite(f) ? JsonValue.Create(f) : null,
        decimal m => JsonValue.Create(m),
        short or byte or uint => JsonValue.Create(Convert.ToInt64(v, CultureInfo.InvariantCulture)),
        ulong u => JsonValue.Create(u),
        JsonNode n => n.DeepClone(),
        _ => JsonValue.Create(Convert.ToString(v, CultureInfo.InvariantCulture))
    };

    /// <summary>
    /// Leaves the key out when the value is null or empty, rather than writing null or "".
    /// </summary>
    internal static void rv(JsonObject o, string k, string? v) { if (!string.IsNullOrEmpty(v)) o[k] = v; }

    public static JsonObject Build(string kind, string requestId, DiagAppInfo app, DiagContextInfo context,
        JsonObject state, DiagSnapshot snapshot, DateTimeOffset? collectedAt = null)
    {
        // Only kinds listed in DiagContract.Kinds are accepted. Any other kind throws
        // ArgumentException.
        if (!DiagContract.Kinds.Contains(kind)) throw new ArgumentException("kind " + kind, nameof(kind));

        var node = DiagScrub.ScrubNode(state, 0) as JsonObject ?? new JsonObject();
        var stateClean = node;
        // If the scrubbed state is larger than StateMaxBytes (65536), it is replaced by a marker
        // that lists only the top-level key names of the state passed in.
        if (Utf8(stateClean.ToJsonString()) > DiagContract.StateMaxBytes)
        {
            var keys = new JsonArray();
            foreach (var (k, _) in state) keys.Add(k);
            stateClean = new JsonObject { ["truncated"] = true, ["keys"] = keys };
        }

        var appInfo = new JsonObject { ["name"] = app.Name };
        rv(appInfo, "version", app.Version);
        rv(appInfo, "build", app.Build);
        rv(appInfo, "platform", app.Platform);
        rv(appInfo, "os", app.Os);
        rv(appInfo, "arch", app.Arch);
        // Device is the only app field passed through ScrubString. The other fields are copied as
        // given.
        rv(appInfo, "device", app.Device is null ? null : DiagScrub.ScrubString(app.Device));

        var ctx = new JsonObject();
        rv(ctx, "brand", context.Brand); rv(ctx, "locationId", context.LocationId); rv(ctx, "bridgeId", context.BridgeId); rv(ctx, "installId", context.InstallId);

        var jr = new JsonArray();
        foreach (var e in snapshot.Journal) jr.Add(e.ToJson());
        var lr = new JsonArray();
        foreach (var l in snapshot.LogTail) lr.Add(l);
        var metr = new JsonArray();
        foreach (var m in snapshot.Metrics)
        {
            var o = new JsonObject();
            // The "t" entry is cast to long so it is stored as a whole number. Other entries keep
            // their value as given.
            foreach (var (k, v) in m) o[k] = k == "t" ? JsonValue.Create((long)v) : JsonValue.Create(v);
            metr.Add(o);
        }

        return new JsonObject
        {
            ["v"] = DiagContract.Version,
            ["kind"] = kind,
            ["requestId"] = requestId,
            ["collectedAt"] = IsoUtc(collectedAt ?? DateTimeOffset.UtcNow),
            ["app"] = appInfo,
            ["context"] = ctx,
            ["state"] = stateClean,
            ["journal"] = jr,
            ["logTail"] = lr,
            ["metrics"] = metr,
            ["truncated"] = new JsonObject(),
            ["scrub"] = new JsonObject { ["v"] = DiagContract.ScrubVersion }
        };
    }

    public static string Fit(JsonObject bundle, int maxBytes = DiagContract.MaxPartBytes)
    {
        // Reads an existing drop counter, or 0 when it is absent or not an int, so repeated rounds
        // add up.
        static int Get(JsonObject d, string p) => d[p] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
        // Works on a clone so the caller's bundle is left unchanged.
        var d = (JsonObject)bundle.DeepClone();
        var json = d.ToJsonString();
        if (Utf8(json) <= maxBytes) return json;

        var tr = d["truncated"] as JsonObject ?? new JsonObject();
        d["truncated"] = tr;
        // Stops after 64 rounds and returns the last serialization even if it is still above
        // maxBytes.
        for (var safety = 0; Utf8(json) > maxBytes && safety < 64; safety++)
        {
            if (d["logTail"] is JsonArray lr && lr.Count > 0)
            {
                // Removes a rounded-up third of the lines, oldest first, and at least one. For
                // example, 10 lines gives (10+2)/3 = 4 removed.
                var cut = Math.Max(1, (lr.Count + 2) / 3);
                for (var i = 0; i < cut; i++) lr.RemoveAt(0);
                tr["logTail"] = Get(tr, "logTail") + cut;
            }
            else if (d["journal"] is JsonArray jr && jr.Count > 50)
            {
                // The journal is only trimmed while it holds more than 50 entries. For example, 51
                // entries lose 17 and keep 34, and after that this branch is skipped.
                var cut = (jr.Count + 2) / 3;
                for (var i = 0; i < cut; i++) jr.RemoveAt(0);
                tr["journal"] = Get(tr, "journal") + cut;
            }
            else if (d["metrics"] is JsonArray mr && mr.Count > 0)
            {
                tr["metrics"] = Get(tr, "metrics") + mr.Count;
                d["metrics"] = new JsonArray();
            }
            else d["state"] = new JsonObject { ["truncated"] = true };
            json = d.ToJsonString();
        }
        return json;
    }
}
