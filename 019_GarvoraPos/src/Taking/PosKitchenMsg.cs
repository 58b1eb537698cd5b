using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Taking;

/// <summary>One operator note to the kitchen. The wire map: <c>at</c> timestamp, <c>byName</c>/<c>station</c> display
/// snapshots, <c>readAt</c>/<c>readBy</c> the receipt. Equality covers the receipt (equal history ⇒ equal list).</summary>
public sealed record PosKitchenMsg(
  string Id,
  string Text,
  string At,
  string? ByName = null,
  string? Station = null,
  string? ReadAt = null,
  string? ReadBy = null);

/// <summary>
/// Operator notes to the kitchen: parsing and sorting the history, building the send op and its signal,
/// reading the retained templates, and merging pending notes into the displayed list.
/// </summary>
public static partial class PosKitchenMsgs
{
  // Caps: note text length, template count, template length.
  public const int MaxText = 280;
  public const int MaxTemplates = 12;
  public const int TemplateMax = 80;

  /// <summary>The per-location retained template doc.</summary>
  public static string TemplatesPath(string ownerId, string locationId) =>
    $"users/{ownerId}/locations/{locationId}/kitchen-msg-templates.json";

  private static string Str(JsonObject o, string k, int max)
  {
    // Missing or non-string values read as empty. Trimming happens before the cap.
    var s = o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>().Trim() : "";
    return s.Length <= max ? s : s[..max];
  }

  private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;

  /// <summary>The id-keyed records, oldest first (by at, then id).</summary>
  public static IReadOnlyList<PosKitchenMsg> Of(JsonNode? raw)
  {
    if (raw is not JsonObject o) return [];
    var list = new List<PosKitchenMsg>();
    foreach (var (id, node) in o)
      if (node is JsonObject m)
      {
        var text = Str(m, "text", MaxText);
        // Entries with a blank id or empty text are dropped.
        if (!string.IsNullOrWhiteSpace(id) && text.Length > 0)
          list.Add(new PosKitchenMsg(id, text, Str(m, "at", 40),
            NullIfEmpty(Str(m, "byName", 120)), NullIfEmpty(Str(m, "station", 128)),
            NullIfEmpty(Str(m, "readAt", 40)), NullIfEmpty(Str(m, "readBy", 120))));
      }
    return Sorted(list);
  }

  /// <summary>
  /// Sorting uses ordinal string order on at, so timestamps sort chronologically only if their text
  /// does. The id breaks ties, so the order is stable.
  /// </summary>
  private static IReadOnlyList<PosKitchenMsg> Sorted(IEnumerable<PosKitchenMsg> m) =>
    [.. m.OrderBy(x => x.At, StringComparer.Ordinal).ThenBy(x => x.Id, StringComparer.Ordinal)];

  [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
  private static partial System.Text.RegularExpressions.Regex Ws();
  private static string Squash(string text, int max)
  {
    // Splitting on whitespace leaves empty pieces at the ends, which are dropped: "  a \n b "
    // becomes "a b".
    var s = string.Join(' ', Ws().Split(text).Where(p => p.Length > 0));
    return s.Length <= max ? s : s[..max];
  }

  /// <summary>Whitespace runs → one space, 280 cap.</summary>
  public static string Normalize(string text) => Squash(text, MaxText);

  /// <summary>
  /// The id: <c>km</c> + base36(now) + <paramref name="rnd"/>. The parameterless overload uses the current time
  /// and 6 hex digits of a new Guid.
  /// </summary>
  public static string NewId(long now, string rnd) => "km" + ToBase36(now) + rnd;
  public static string NewId() => NewId(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    Guid.NewGuid().ToString("N")[..6]);

  private static string ToBase36(long v)
  {
    if (v == 0) return "0";
    const string d = "0123456789abcdefghijklmnopqrstuvwxyz";
    var s = new System.Text.StringBuilder();
    // Digits are prepended, so the most significant comes first: 71 gives "1z" and 36 gives "10".
    for (var n = Math.Abs(v); n > 0; n /= 36) s.Insert(0, d[(int)(n % 36)]);
    return s.ToString();
  }

  /// <summary>
  /// The <c>send</c> op: the text is normalized; <c>by</c>, <c>byName</c> and <c>station</c> are only written
  /// when they are not blank.
  /// </summary>
  public static JsonObject SendOp(string id, string text, string at, string? by, string? byName,
    string? station = null)
  {
    var op = new JsonObject
    {
      ["op"] = "send", ["id"] = id, ["text"] = Normalize(text), ["at"] = at,
    };
    // Blank fields are left out rather than written empty.
    if (!string.IsNullOrWhiteSpace(by)) op["by"] = by;
    if (!string.IsNullOrWhiteSpace(byName)) op["byName"] = byName;
    if (!string.IsNullOrWhiteSpace(station)) op["station"] = station;
    return op;
  }

  /// <summary>The op wrapped as the broadcast signal object.</summary>
  public static JsonObject Signal(JsonObject op) => new()
  {
    ["kitchenMsgOp"] = op,
  };

  /// <summary>
  /// The retained templates from the bucket JSON — the <c>templates</c> array of the doc object.
  /// Squashed, capped, case-insensitive dupes dropped; a missing doc or array yields null.
  /// </summary>
  public static IReadOnlyList<string>? Templates(JsonNode? raw)
  {
    if (raw is not JsonObject o || o["templates"] is not JsonArray a) return null;
    // Keys are lowercased before going into the ordinal set, so "Hi" and "hi" collide and the
    // first spelling is kept.
    var seen = new HashSet<string>(StringComparer.Ordinal);
    var list = new List<string>();
    foreach (var node in a)
    {
      if (node is not JsonValue v || v.GetValueKind() != JsonValueKind.String) continue;
      var s = Squash(v.GetValue<string>(), TemplateMax);
      if (s.Length > 0 && seen.Add(s.ToLowerInvariant()))
      {
        list.Add(s);
        // The cap counts kept templates, so skipped or duplicate entries do not use it up.
        if (list.Count >= MaxTemplates) break;
      }
    }
    // An array with no usable strings yields an empty list, not null, so Effective will not fall
    // back to defaults.
    return list;
  }

  /// <summary>The compose template row's effective list — loaded, else defaults.</summary>
  public static IReadOnlyList<string> Effective(IReadOnlyList<string>? own, IReadOnlyList<string> defaults) =>
    own ?? defaults;

  /// <summary>
  /// The displayed list: canonical plus the pending notes whose ids the canonical does not carry, sorted.
  /// </summary>
  public static IReadOnlyList<PosKitchenMsg> Merge(IReadOnlyList<PosKitchenMsg> canon, IReadOnlyList<PosKitchenMsg> pending)
  {
    // On an id clash the canonical note wins, so a pending copy drops out once the canonical list
    // carries its id.
    var ids = canon.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
    return Sorted(canon.Concat(pending.Where(p => !ids.Contains(p.Id))));
  }

  /// <summary>
  /// Whether a note can be sent: there is a target order and no submit is in flight.
  /// </summary>
  public static bool Available(Controller.TakingUi t)
    => t.TargetOrder != null && !t.Submitting;
}
