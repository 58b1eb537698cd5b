/*
 * Validates and rebuilds the JSON envelopes of a kiosk config preview, and decides how a device
 * answers them. ParseRequest reads the shared id tokens through ReadTokens, then the optional
 * target, seq and revision, and finally the config, which SanitizeConfig filters down to an
 * allowed key list with secret-named fields removed. A device calls ForDevice to parse an envelope
 * and check that it is addressed to it, uses Decide to choose applied, deferred or ended, and
 * builds its reply with AckFrame. AckFrame runs its own output back through ParseAck, so a reply
 * only goes out if it would pass the same checks a receiver applies. CompactJson gives the byte
 * count behind the config size limit.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Kiosk;

/// Constants, parsers, and pure decision rules for the device post-message
/// link's live config preview. Preview traffic is transient: no database,
/// no local files, no persisted override.
public static class KioskPreviewProtocol
{
    /// <summary>
    /// Written as the "action" of each frame that AckFrame returns.
    /// </summary>
    public const string Action = "kiosk.preview";
    public const string Event = "kiosk:preview";
    public const string AckEvent = "kiosk:preview-ack";

    /// <summary>
    /// The three ack states; ParseAck accepts no other value for "state".
    /// </summary>
    public const string Applied = "applied";
    public const string Deferred = "deferred";
    public const string Ended = "ended";
    /// <summary>
    /// Request modes, and also the only values ParseAck accepts for "ackOf"; "ack" is not in this
    /// list because ParseAck checks it separately.
    /// </summary>
    private static readonly string[] Modes = { "draft", "saved", "end" };
    private static readonly string[] AckStates = { Applied, Deferred, Ended };

    /// <summary>
    /// Reason strings; "end" and "saved" are also compared directly against mode and ackOf values
    /// elsewhere in the class.
    /// </summary>
    public const string ReasonGuest = "guest";
    public const string ReasonPayment = "payment";
    public const string ReasonEnd = "end";
    public const string ReasonExpired = "expired";
    public const string ReasonSaved = "saved";
    public const string ReasonReplaced = "replaced";

    /// <summary>
    /// The limit counts device ids after duplicates are removed.
    /// </summary>
    public const int MaxTargets = 16;
    /// <summary>
    /// Equals int.MaxValue, so any accepted seq also fits in a 32-bit int.
    /// </summary>
    public const long MaxSeq = 2147483647;
    /// Budget for a sanitized preview config, measured as compact UTF-8 JSON.
    public const int MaxConfigBytes = 8192;

    /// <summary>
    /// Reasons a deferred ack may carry; an applied ack may carry none.
    /// </summary>
    private static readonly string[] DeferReasons = { ReasonGuest, ReasonPayment };
    private static readonly string[] EndReasons = { ReasonEnd, ReasonExpired, ReasonSaved, ReasonReplaced };

    /// Host-minted ids and revisions: a bounded token, no path chars.
    public static readonly Regex TokenRe = new(@"^[0-9A-Za-z][0-9A-Za-z_.:-]{0,79}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// A revision is "kc", digits, a hyphen and eight lowercase hex digits, e.g. "kc12-0a1b2c3d";
    /// uppercase hex fails.
    /// </summary>
    public static readonly Regex RevisionRe = new(@"^kc[0-9]+-[0-9a-f]{8}\z", RegexOptions.CultureInvariant);

    /// Only these KioskSettings keys may travel in a preview config — device
    /// identity, printing, and pairing never cross the channel.
    public static readonly IReadOnlyList<string> PreviewKeys = new[]
    {
        "appearance", "confirmationSec", "idlePromptSec", "orderTypes",
        "askName", "tipPrompt", "payAtCounter", "idleTimeoutSec",
    };

    /// A name that could carry staff/device/setup secrets is judged by its own
    /// name wherever it occurs in the object.
    public static readonly Regex SecretKeyRe = new(
        @"^(exitPin|pin|pinHash|pairingPin|pairingCode|localPin)$|token|secret|password|apiKey|privateKey",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// A missing key and a JSON null both read as absent.
    private static bool Absent(JsonNode? v)
        => v is null;

    /// <summary>
    /// Yields the trimmed text only for a JSON string; a missing key, a null, a number or an object
    /// all become "", which then fails TokenRe and any set lookup.
    /// </summary>
    private static string Str(JsonObject o, string k)
        => o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>().Trim() : "";

    /// Drop any key named for a secret, wherever it occurs, before anything is
    /// retained or logged.
    private static JsonNode? StripSecrets(JsonNode? v) => v switch
    {
        JsonArray a => new JsonArray(a.Select(StripSecrets).ToArray()),
        JsonObject o => new JsonObject(
            o.Where(p => !SecretKeyRe.IsMatch(p.Key))
             .Select(p => KeyValuePair.Create(p.Key, StripSecrets(p.Value)))),
        null => null,
        _ => v.DeepClone(),
    };

    /// <summary>
    /// Returns a new object that holds only copied and filtered values, so the caller's node tree
    /// is never modified.
    /// </summary>
    public static KioskPreviewParse<JsonObject?> SanitizeConfig(
        JsonNode? raw, IReadOnlyList<string>? keys = null)
    {
        // Both a missing config and a JSON null config are rejected here.
        if (Absent(raw)) return new KioskPreviewParse<JsonObject?>.Err("config required");
        if (raw is not JsonObject obj) return new KioskPreviewParse<JsonObject?>.Err("config must be an object");
        var result = new JsonObject();
        // Keys not in the list are dropped silently rather than reported as errors; callers may
        // pass their own list in place of PreviewKeys.
        foreach (var key in keys ?? PreviewKeys)
        {
            // StripSecrets builds new containers and clones leaves, so the values can be attached
            // here without already having a parent; a key present with a JSON null is kept as
            // null.
            if (obj.TryGetPropertyValue(key, out var v)) result[key] = StripSecrets(v);
        }
        // The size is measured after filtering, so stripped fields never count against the budget,
        // and an oversize config is rejected whole, not trimmed.
        return CompactUtf8Length(result) > MaxConfigBytes
            ? new KioskPreviewParse<JsonObject?>.Err("config too large")
            : new KioskPreviewParse<JsonObject?>.Ok(result);
    }

    /// <summary>
    /// A missing target parses as Ok(null), which TargetsDevice reads as every device at the
    /// location.
    /// </summary>
    public static KioskPreviewParse<KioskPreviewTarget?> ParseTarget(JsonNode? raw)
    {
        if (Absent(raw)) return new KioskPreviewParse<KioskPreviewTarget?>.Ok(null);
        if (raw is not JsonObject obj) return Bad("bad target");
        var all = obj["all"];
        // "all" counts only as a JSON boolean; strings like "true" or the number 1 do not.
        var allIsBool = all is JsonValue { } av && av.GetValueKind() is JsonValueKind.True or JsonValueKind.False;
        bool? allBool = allIsBool ? ((JsonValue)all!).GetValueKind() == JsonValueKind.True : null;
        // A present but non-boolean "all", such as "yes", is an error rather than being treated as
        // false.
        if (!Absent(all) && allBool is null) return Bad("bad target");
        // "all": false means the same as leaving "all" out.
        var allTrue = allBool ?? false;
        var hasIds = !Absent(obj["deviceIds"]);
        // A target must choose either every device or a list, never both.
        if (hasIds && allTrue) return Bad("bad target: deviceIds and all");
        if (allTrue) return new KioskPreviewParse<KioskPreviewTarget?>.Ok(
            new KioskPreviewTarget(true, Array.Empty<string>()));
        // With no "all": true and no deviceIds, the target addresses no device, which is an error.
        if (!hasIds) return Bad("bad target: empty");
        // deviceIds must be an array; a single string id is rejected.
        if (obj["deviceIds"] is not JsonArray ids) return Bad("bad target");
        var seen = new List<string>();
        foreach (var node in ids)
        {
            if (node is not JsonValue v || v.GetValueKind() != JsonValueKind.String)
                return Bad("bad target");
            // Ids are trimmed before matching, so " k1 " is stored as "k1".
            var id = v.GetValue<string>().Trim();
            if (!TokenRe.IsMatch(id)) return Bad("bad target deviceId");
            // Duplicates are removed in first-seen order, e.g. ["a","b","a"] becomes ["a","b"].
            if (!seen.Contains(id)) seen.Add(id);
        }
        // Catches an empty deviceIds array.
        if (seen.Count == 0) return Bad("bad target: empty");
        // Checked after removing duplicates, so twenty entries that reduce to sixteen distinct ids
        // still pass.
        return seen.Count > MaxTargets
            ? Bad("bad target: too many")
            : new KioskPreviewParse<KioskPreviewTarget?>.Ok(new KioskPreviewTarget(false, seen));
    }

    /// <summary>
    /// A missing seq is Ok(null); only whole JSON numbers from 1 to MaxSeq are accepted.
    /// </summary>
    private static KioskPreviewParse<long?> ParseSeq(JsonNode? raw)
    {
        if (Absent(raw)) return new KioskPreviewParse<long?>.Ok(null);
        // A quoted "5" is not a Number kind and fails; the JSON text of the number is parsed as a
        // double.
        double? dv = raw is JsonValue { } num && num.GetValueKind() == JsonValueKind.Number
                     && double.TryParse(num.ToJsonString(), NumberStyles.Float,
                         CultureInfo.InvariantCulture, out var d) ? d : null;
        // 3.0 passes as 3, while 2.5, 0, negative values and anything above MaxSeq fail.
        return dv is not { } seq || seq != Math.Floor(seq) || seq < 1 || seq > MaxSeq
            ? new KioskPreviewParse<long?>.Err("bad seq")
            : new KioskPreviewParse<long?>.Ok((long)seq);
    }

    /// <summary>
    /// A present revision that is not a string, such as a number, is an error rather than absent.
    /// </summary>
    private static KioskPreviewParse<string?> ParseRevision(JsonNode? raw)
    {
        if (Absent(raw)) return new KioskPreviewParse<string?>.Ok(null);
        string? rev = raw is JsonValue { } v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>().Trim() : null;
        return rev is null || !RevisionRe.IsMatch(rev)
            ? new KioskPreviewParse<string?>.Err("bad revision")
            : new KioskPreviewParse<string?>.Ok(rev);
    }

    private static KioskPreviewParse<KioskPreviewTarget?> Bad(string e)
        => new KioskPreviewParse<KioskPreviewTarget?>.Err(e);

    /// <summary>
    /// Returns an error message, or null on success; only in the success case does tokens hold
    /// usable values.
    /// </summary>
    private static string? ReadTokens(JsonNode? raw, out Tokens tokens)
    {
        // Assigned only to satisfy the out parameter; callers must not read tokens when an error
        // is returned.
        tokens = null!;
        if (raw is not JsonObject obj) return "bad frame";
        var previewId = Str(obj, "previewId");
        // Domain is uppercased before the check and stored uppercased, so "us-east" and "US-EAST"
        // become the same token.
        var domain = Str(obj, "domain").ToUpperInvariant();
        var locationId = Str(obj, "locationId");
        if (!TokenRe.IsMatch(previewId)) return "bad previewId";
        if (!TokenRe.IsMatch(domain)) return "bad domain";
        if (!TokenRe.IsMatch(locationId)) return "bad locationId";
        // Mode is stored unchecked because requests and acks allow different modes; Src is kept so
        // callers can read their own extra fields.
        tokens = new Tokens(previewId, domain, locationId, Str(obj, "mode"), obj);
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order (tokens, mode, target, seq, revision, config), and the first
    /// failure is the only error reported.
    /// </summary>
    public static KioskPreviewParse<KioskPreviewRequest> ParseRequest(
        JsonNode? raw, IReadOnlyList<string>? keys = null)
    {
        KioskPreviewParse<KioskPreviewRequest> Err(string t)
            => new KioskPreviewParse<KioskPreviewRequest>.Err(t);
        var tokenError = ReadTokens(raw, out var tokens);
        if (tokenError is not null) return Err(tokenError);
        if (!Modes.Contains(tokens.Mode)) return Err("bad mode");
        var targetParsed = ParseTarget(tokens.Src["target"]);
        switch (targetParsed)
        {
            case KioskPreviewParse<KioskPreviewTarget?>.Err e: return Err(e.Error);
            // A parse result is either Ok or Err, so this case only guards against some other
            // subtype.
            case not KioskPreviewParse<KioskPreviewTarget?>.Ok: return Err("bad target");
        }
        var target = ((KioskPreviewParse<KioskPreviewTarget?>.Ok)targetParsed).Value;
        var seqParsed = ParseSeq(tokens.Src["seq"]);
        switch (seqParsed)
        {
            case KioskPreviewParse<long?>.Err e: return Err(e.Error);
            case not KioskPreviewParse<long?>.Ok: return Err("bad seq");
        }
        var seq = ((KioskPreviewParse<long?>.Ok)seqParsed).Value;
        // seq belongs only to draft requests; a saved or end request that carries one is rejected.
        if (seq is not null && tokens.Mode != "draft") return Err("seq only for draft");
        var revParsed = ParseRevision(tokens.Src["revision"]);
        switch (revParsed)
        {
            case KioskPreviewParse<string?>.Err e: return Err(e.Error);
            case not KioskPreviewParse<string?>.Ok: return Err("bad revision");
        }
        var revision = ((KioskPreviewParse<string?>.Ok)revParsed).Value;
        // revision belongs only to saved requests.
        if (revision is not null && tokens.Mode != "saved") return Err("revision only for saved");
        // Config starts as null and is filled in below only for draft and saved.
        var req = new KioskPreviewRequest(tokens.PreviewId, tokens.Domain, tokens.LocationId,
            tokens.Mode, null, target, seq, revision);
        // An end request needs no config, and any config it carries is neither read nor checked.
        if (tokens.Mode == ReasonEnd) return new KioskPreviewParse<KioskPreviewRequest>.Ok(req);
        var configParsed = SanitizeConfig(tokens.Src["config"], keys);
        KioskPreviewParse<KioskPreviewRequest> result = configParsed switch
        {
            KioskPreviewParse<JsonObject?>.Ok ok =>
                new KioskPreviewParse<KioskPreviewRequest>.Ok(req with { Config = ok.Value }),
            KioskPreviewParse<JsonObject?>.Err e => Err(e.Error),
            _ => Err("config required"),
        };
        return result;
    }

    /// A device's ack, validated and rebuilt from its known fields only.
    public static KioskPreviewParse<JsonObject> ParseAck(JsonNode? raw)
    {
        KioskPreviewParse<JsonObject> Err(string r) => new KioskPreviewParse<JsonObject>.Err(r);
        var tokenError = ReadTokens(raw, out var tokens);
        if (tokenError is not null) return Err(tokenError);
        // An ack's own mode must be "ack"; the request mode it answers is carried in "ackOf".
        if (tokens.Mode != "ack") return Err("bad mode");
        var deviceId = Str(tokens.Src, "deviceId");
        var state = Str(tokens.Src, "state");
        var ackOf = Str(tokens.Src, "ackOf");
        var reason = Str(tokens.Src, "reason");
        if (!TokenRe.IsMatch(deviceId)) return Err("bad deviceId");
        if (!AckStates.Contains(state)) return Err("bad state");
        if (!Modes.Contains(ackOf)) return Err("bad ackOf");
        // An end request can only be answered with ended.
        if (ackOf == ReasonEnd && state != Ended) return Err("bad state for end");
        // A saved request cannot be answered with ended, so EndedFrame for a saved request returns
        // null.
        if (state == Ended && ackOf == ReasonSaved) return Err("bad state for saved");
        // The reason is optional; when one is given, its allowed values depend on the state, e.g.
        // deferred accepts "guest" or "payment", and applied accepts none.
        if (reason.Length > 0) {
            var allowed = state == Deferred ? DeferReasons : state == Ended ? EndReasons : Array.Empty<string>();
            if (!allowed.Contains(reason)) return Err("bad reason");
        }
        var seqParsed = ParseSeq(tokens.Src["seq"]);
        switch (seqParsed)
        {
            case KioskPreviewParse<long?>.Err e: return Err(e.Error);
            case not KioskPreviewParse<long?>.Ok: return Err("bad seq");
        }
        var seq = ((KioskPreviewParse<long?>.Ok)seqParsed).Value;
        if (seq is not null && ackOf != "draft") return Err("seq only for draft");
        var revParsed = ParseRevision(tokens.Src["revision"]);
        switch (revParsed)
        {
            case KioskPreviewParse<string?>.Err e: return Err(e.Error);
            case not KioskPreviewParse<string?>.Ok: return Err("bad revision");
        }
        var revision = ((KioskPreviewParse<string?>.Ok)revParsed).Value;
        if (revision is not null && ackOf != ReasonSaved) return Err("revision only for saved");
        // The output is rebuilt from checked fields, so any other fields in the device's ack are
        // dropped.
        var clean = new JsonObject
        {
            ["mode"] = "ack", ["previewId"] = tokens.PreviewId, ["domain"] = tokens.Domain,
            ["locationId"] = tokens.LocationId, ["deviceId"] = deviceId, ["state"] = state, ["ackOf"] = ackOf,
        };
        if (reason.Length > 0) clean["reason"] = reason;
        // seq is written only when present, and is stored as a long.
        if (seq is { } s) clean["seq"] = s;
        if (revision is not null) clean["revision"] = revision;
        return new KioskPreviewParse<JsonObject>.Ok(clean);
    }

    /// <summary>
    /// Pure check of a parsed request against one device's identity; it reads no other state.
    /// </summary>
    public static bool TargetsDevice(KioskPreviewRequest req, string? locationId, string deviceId)
    {
        // A device with a blank locationId matches nothing; the comparison is exact and
        // case-sensitive.
        if (string.IsNullOrWhiteSpace(locationId) || req.LocationId != locationId) return false;
        // No target means every device at the matching location.
        if (req.Target is not { } t) return true;
        // A blank deviceId can only be addressed through "all".
        return t.All || (!string.IsNullOrWhiteSpace(deviceId) && t.DeviceIds.Contains(deviceId));
    }

    /// A studio envelope's targeting applied to a device's own locationId and
    /// deviceId, or null if the envelope is addressed elsewhere.
    public static KioskPreviewRequest? ForDevice(JsonNode? data, string? locationId, string deviceId)
    {
        // Parses with the default PreviewKeys; a malformed envelope returns null, the same result
        // as an envelope addressed to another device.
        if (ParseRequest(data) is not KioskPreviewParse<KioskPreviewRequest>.Ok ok) return null;
        return TargetsDevice(ok.Value, locationId, deviceId) ? ok.Value : null;
    }

    /// A request's apply timing into the device confirmation it owes.
    public static KioskPreviewDecision Decide(string mode, string applyTiming)
    {
        // An end request always gets ended with reason "end", whatever the apply timing.
        if (mode == ReasonEnd) return new KioskPreviewDecision(Ended, ReasonEnd);
        // Any timing other than "now" or "after-payment", including an unknown value, defers until
        // the guest leaves, e.g. "later" gives deferred with "guest".
        return applyTiming switch
        {
            "now" => new KioskPreviewDecision(Applied),
            "after-payment" => new KioskPreviewDecision(Deferred, ReasonPayment),
            _ => new KioskPreviewDecision(Deferred, ReasonGuest),
        };
    }

    /// A fresh, already-validated kiosk-ack envelope for the reply channel.
    public static JsonObject? AckFrame(
        KioskPreviewRequest req, string deviceId, string state,
        string? reason = null, string? revision = null)
    {
        // Starts with the same fields ParseAck rebuilds, with ackOf taken from the request's mode.
        var kiosk = new JsonObject
        {
            ["mode"] = "ack", ["previewId"] = req.PreviewId, ["domain"] = req.Domain,
            ["locationId"] = req.LocationId, ["deviceId"] = deviceId, ["state"] = state, ["ackOf"] = req.Mode,
        };
        // A blank reason is left out rather than sent as an empty string.
        if (!string.IsNullOrWhiteSpace(reason)) kiosk["reason"] = reason;
        // seq is echoed only for a draft, matching ParseAck's seq-only-for-draft rule.
        if (req.Mode == "draft" && req.Seq is { } seq) kiosk["seq"] = seq;
        if (req.Mode == ReasonSaved)
        {
            // An explicit revision takes precedence over the one in the request.
            var rev = revision ?? req.Revision;
            if (rev is not null && !string.IsNullOrWhiteSpace(rev)) kiosk["revision"] = rev;
        }
        // Anything ParseAck would reject, such as a reason that does not fit the state, gives null
        // instead of a frame.
        return ParseAck(kiosk) is KioskPreviewParse<JsonObject>.Ok ok
            ? new JsonObject { ["action"] = Action, ["kiosk"] = ok.Value }
            : null;
    }

    /// <summary>
    /// Yields null wherever ParseAck refuses an ended ack, such as for a saved request or a reason
    /// outside EndReasons.
    /// </summary>
    public static JsonObject? EndedFrame(KioskPreviewRequest req, string deviceId, string reason)
        => AckFrame(req, deviceId, Ended, reason);

    /// UTF-8 byte length of canonical (unescaped, insertion-ordered) compact
    /// JSON, with no HTML or unicode escaping to inflate the count.
    internal static int CompactUtf8Length(JsonNode? node)
        => Encoding.UTF8.GetByteCount(CompactJson(node));

    /// <summary>
    /// Used for byte counting; keys keep insertion order and no whitespace is added.
    /// </summary>
    internal static string CompactJson(JsonNode? node)
    {
        var sb = new StringBuilder();
        WriteCompact(sb, node);
        return sb.ToString();
    }

    /// <summary>
    /// Walks the tree recursively, writing objects and arrays by hand so that escaping stays under
    /// Quote's control.
    /// </summary>
    private static void WriteCompact(StringBuilder sb, JsonNode? node)
    {
        switch (node)
        {
            case JsonObject o:
                sb.Append('{');
                var first = true;
                foreach (var (k, v) in o)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, k);
                    sb.Append(':');
                    WriteCompact(sb, v);
                }
                sb.Append('}');
                break;
            case JsonArray a:
                sb.Append('[');
                for (int i = 0; i < a.Count; i++) { if (i > 0) sb.Append(','); WriteCompact(sb, a[i]); }
                sb.Append(']');
                break;
            case JsonValue v:
                switch (v.GetValueKind())
                {
                    case JsonValueKind.String: Quote(sb, v.GetValue<string>()); break;
                    case JsonValueKind.True: sb.Append("true"); break;
                    case JsonValueKind.False: sb.Append("false"); break;
                    case JsonValueKind.Null: sb.Append("null"); break;
                    // Numbers keep the text produced by ToJsonString.
                    default: sb.Append(v.ToJsonString(null)); break;
                }
                break;
            // A null node, such as a JSON null stored in an object or array, is written as null.
            default:
                sb.Append("null");
                break;
        }
    }

    private static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(ch);
                    break;
            }
        }
        sb.Append('"');
    }

    /// Tokens read off a preview envelope before mode-specific validation.
    private sealed record Tokens(
        string PreviewId, string Domain, string LocationId, string Mode, JsonObject Src);
}
