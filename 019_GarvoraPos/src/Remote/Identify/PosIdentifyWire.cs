using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Remote.Identify;

/// <summary>
/// Pure wire math for the till half of "pos identify": the presence
/// frame a till announces itself with, and the acknowledgement it
/// answers a Server IDENTIFY with. Transport-free, so a given input
/// always yields the same payload.
///
/// - a presence frame without a valid locationId or deviceId is not
///   built at all.
/// - optional fields that fail their check are omitted rather than
///   forwarded.
/// </summary>
public static partial class PosIdentifyWire
{
    /// <summary>The presence frame's <c>action</c>.</summary>
    public const string PresenceAction = "pos.presence";

    /// <summary>Inbound, Server to till: show the badge.</summary>
    public const string IdentifyType = "pos.identify";

    /// <summary>Inbound: this request is finished. Cancels an identify
    /// still pending or shown on this till.</summary>
    public const string DoneType = "pos.identify.done";

    /// <summary>Outbound acknowledgement.</summary>
    public const string AckAction = "pos.identify.ack";

    /// <summary>Upper bound on how long a received IDENTIFY stays
    /// actionable on this till.</summary>
    public static readonly TimeSpan MaxShow = TimeSpan.FromSeconds(60);

    /// <summary>Highest accepted <c>n</c>; anything outside 1..20 is
    /// refused.</summary>
    public const int MaxNumber = 20;

    /// <summary>Longest name, in text elements, that
    /// <see cref="CleanName"/> lets through unclipped.</summary>
    public const int MaxName = 64;

    /// <summary>Closed enums. A value outside these is omitted from the
    /// frame, never forwarded.</summary>
    public static readonly string[] Platforms = { "web", "android", "windows", "linux", "ios", "macos", "other" };
    /// <summary>
    /// Every value Reason and PresenceState can return is in States and Reasons, so those values
    /// are always forwarded.
    /// </summary>
    public static readonly string[] Forms = { "phone", "touch", "desktop" };
    public static readonly string[] States = { "sale", "design", "locked" };
    public static readonly string[] Reasons = { "payment", "pin", "fiscal", "locked", "design" };

    /// <summary>Device id shape; \z rather than $, which would tolerate a
    /// trailing newline.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_.:-]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex DeviceRe();

    /// <summary>Application version shape.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+-]{0,31}\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRe();

    /// <summary>locationId uses a slightly wider alphabet than deviceId
    /// (adds '@').</summary>
    [GeneratedRegex(@"^[A-Za-z0-9._:@-]{1,128}\z", RegexOptions.CultureInvariant)]
    private static partial Regex LocationRe();

    /// <summary>Server-minted request id shape.</summary>
    [GeneratedRegex(@"^idf_[a-z0-9]{6,24}\z", RegexOptions.CultureInvariant)]
    private static partial Regex RequestRe();

    /// <summary>
    /// Null is checked first because Regex.IsMatch throws on null. A device id is 1 to 64
    /// characters and starts with a letter or digit.
    /// </summary>
    public static bool IsDeviceId(string id) => id != null && DeviceRe().IsMatch(id);

    public static bool IsLocationId(string id) => id != null && LocationRe().IsMatch(id);

    /// <summary>A requestId is idf_ plus 6 to 24 lowercase base36
    /// chars.</summary>
    public static bool IsRequestId(string id) => id != null && RequestRe().IsMatch(id);

    /// <summary>
    /// Builds the presence frame. Null when locationId or deviceId is
    /// malformed. Optional fields that fail their check are omitted.
    /// </summary>
    public static string Presence(string locationId, string deviceId, string platform, string form, string appVersion, string state)
    {
        if (!IsLocationId(locationId) || !IsDeviceId(deviceId)) return null;

        var data = new JsonObject
        {
            ["v"] = 1,
            ["deviceId"] = deviceId,
            ["app"] = "pos",
        };
        // Array Contains uses ordinal equality, so "Android" is omitted while "android" is kept.
        if (platform != null && Platforms.Contains(platform)) data["platform"] = platform;
        if (form != null && Forms.Contains(form)) data["form"] = form;
        if (appVersion != null && VersionRe().IsMatch(appVersion)) data["appVersion"] = appVersion;
        if (state != null && States.Contains(state)) data["state"] = state;

        // The locationId rides on the envelope.
        return new JsonObject { ["action"] = PresenceAction, ["locationId"] = locationId, ["data"] = data }
            .ToJsonString();
    }

    /// <summary>
    /// Build the acknowledgement frame. Null on a bad requestId or an
    /// unknown state. A reason outside <see cref="Reasons"/> is
    /// omitted.
    /// </summary>
    public static string Ack(string requestId, string state, string reason)
    {
        // Only these three states are ever emitted by TickBadge.
        if (!IsRequestId(requestId) || state is not ("shown" or "deferred" or "skipped")) return null;

        var data = new JsonObject { ["v"] = 1, ["requestId"] = requestId, ["state"] = state };
        if (reason != null && Reasons.Contains(reason)) data["reason"] = reason;
        return new JsonObject { ["action"] = AckAction, ["data"] = data }.ToJsonString();
    }

    /// <summary>
    /// Parse an inbound IDENTIFY. Null for a frame this till cannot act
    /// on.
    ///
    /// The deadline is taken as <c>until - serverAt</c> added to the
    /// locally received time, so only local clocks are compared
    /// afterwards.
    /// </summary>
    public static PosIdentifyRequest ParseIdentify(JsonNode data, long receivedAt)
    {
        if (data is not JsonObject field) return null;

        var requestId = Str(field["requestId"]);
        if (!IsRequestId(requestId)) return null;

        // A number outside 1..20 is refused, never clamped.
        if (Long(field["n"]) is not { } nn || nn < 1 || nn > MaxNumber)
            return null;

        // until has no default. A frame without it cannot be acted on.
        if (Long(field["until"]) is not { } until) return null;

        // Without a Server timestamp, the local receive time stands in.
        var serverAt = Long(field["serverAt"]) is { } sa ? sa : receivedAt;
        // Example: until 1000030000 and serverAt 1000000000 give left 30000. A local receipt at
        // 5000 then gives Until 35000.
        var left = until - serverAt;
        // A deadline already past becomes a zero window rather than a refusal.
        if (left <= 0) left = 0;

        // A 90 s window is clipped to 60000 ms.
        left = Math.Min(left, (long)MaxShow.TotalMilliseconds);

        return new PosIdentifyRequest(
            requestId,
            (int)nn,
            CleanName(Str(field["name"])),
            receivedAt + left,
            receivedAt);
    }

    /// <summary>The requestId from a DONE frame, or null.</summary>
    public static string ParseDone(JsonNode data)
        => data is JsonObject field && Str(field["requestId"]) is { } id && IsRequestId(id) ? id : null;

    /// <summary>
    /// The name as it is allowed to appear on this display.
    ///
    /// Control characters and runs of whitespace become single spaces.
    /// A name longer than <see cref="MaxName"/> text elements is clipped
    /// on a text-element boundary, so a grapheme cluster is never cut,
    /// and ends with an ellipsis.
    /// </summary>
    public static string CleanName(string name)
    {
        // Never null, so callers can draw the result directly.
        if (string.IsNullOrWhiteSpace(name)) return "";

        var sb = new StringBuilder(name.Length);
        var pendingSpace = false;
        foreach (var ch in name.Trim())
        {
            // A space is only pending once text has been kept, and it is written only before the
            // next kept character. Leading and trailing controls therefore add nothing. "a\t\n b"
            // becomes "a b".
            if (char.IsControl(ch) || char.IsWhiteSpace(ch)) pendingSpace = sb.Length > 0;
            else
            {
                if (pendingSpace) sb.Append(' ');
                pendingSpace = false;
                sb.Append(ch);
            }
        }

        var text = sb.ToString();
        // Count text elements rather than UTF-16 units.
        var info = new StringInfo(text);
        if (info.LengthInTextElements <= MaxName) return text;

        // 63 elements plus the ellipsis make exactly MaxName.
        return info.SubstringByTextElements(0, MaxName - 1) + "…";
    }

    private static string Str(JsonNode node) => node is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
        ? v.GetValue<string>()
        : null;

    /// <summary>A whole number, or null for anything else, including a
    /// number that is present but not an integer or lies outside
    /// ±2^62.</summary>
    private static long? Long(JsonNode node)
    {
        if (node is not JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.Number) return null;
        // Parsing the raw JSON text lets 3.0 or 1e3 count as whole numbers.
        if (!double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return null;

        // 2^62 as a double is about 4.611686018427388e18. Staying within it keeps the cast inside
        // long range.
        return double.IsFinite(d) && d == Math.Floor(d) && d is >= -4.611686018427388e18 and <= 4.611686018427388e18
            ? (long)d
            : null;
    }
}

/// <summary>
/// Where an IDENTIFY request stands on this till. Pending waits for the
/// next tick; Deferred is held back by a blocking screen and already
/// acknowledged as such; Shown is on screen; Suspended was shown and is
/// hidden while a blocking screen is up.
/// </summary>
public enum PosIdentifyPhase { None, Pending, Deferred, Shown, Suspended }
