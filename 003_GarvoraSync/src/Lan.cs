using System.Buffers.Binary;
using System.Globalization;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

public static class LanB64
{
    // RFC 4648 base64url alphabet, padding omitted.
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

    public static string Encode(ReadOnlySpan<byte> data)
    {
        // Capacity is the padded length, an upper bound on the unpadded output.
        var sb = new StringBuilder((data.Length + 2) / 3 * 4);
        for (var i = 0; i < data.Length; i += 3)
        {
            var a = data[i];
            var b = i + 1 < data.Length ? data[i + 1] : 0;
            var c = i + 2 < data.Length ? data[i + 2] : 0;
            uint n = (uint)a << 16 | (uint)b << 8 | (uint)c;
            sb.Append(Alphabet[(int)(n >> 18 & 63)]).Append(Alphabet[(int)(n >> 12 & 63)]);
            // A trailing group of 1 byte emits 2 characters and one of 2 bytes emits 3, since no
            // padding is written.
            if (i + 1 < data.Length) sb.Append(Alphabet[(int)(n >> 6 & 63)]);
            if (i + 2 < data.Length) sb.Append(Alphabet[(int)(n & 63)]);
        }
        return sb.ToString();
    }

    public static byte[]? Decode(string s)
    {
        // A remainder of 1 character carries only 6 bits, less than a byte. Remainders of 2 and 3
        // give 1 and 2 bytes, and the leftover low bits are discarded without being checked for
        // zero.
        if (s.Length % 4 == 1) return null;
        var bytes = new List<byte>(s.Length * 3 / 4);
        uint acc = 0;
        var bits = 0;
        foreach (var c in s)
        {
            var i = Alphabet.IndexOf(c, StringComparison.Ordinal);
            if (i < 0) return null;
            // Only the low bits pending output matter; higher bits that shift past 32 are already
            // emitted, so overflow is harmless.
            acc = acc << 6 | (uint)i;
            bits += 6;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(acc >> bits & 255));
            }
        }
        return bytes.ToArray();
    }
}

public sealed record LanFeedMeta(
    string Source, string? BridgeId, string? Name, string? AsOf, string? Etag, string? ViewVersion,
    IReadOnlySet<string> IncludedOperationIds, int PendingCount, bool Stale, bool CloudReachable)
{
    /// <summary>
    /// Null when AsOf is missing or does not parse. A timestamp without an offset is read as UTC.
    /// </summary>
    public long? AsOfMs => AsOf != null && DateTimeOffset.TryParse(
        AsOf, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var v)
            ? v.ToUnixTimeMilliseconds()
            : null;

    public static LanFeedMeta? FromJson(JsonObject? o)
    {
        if (o == null) return null;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (o["includedOperationIds"] is JsonArray a)
            foreach (var n in a)
                if (n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                    ids.Add(v.GetValue<string>());
        return new LanFeedMeta(
            JsonText.Str(o, "source") ?? "",
            JsonText.Str(o, "bridgeId"),
            JsonText.Str(o, "name"),
            JsonText.Str(o, "asOf"),
            JsonText.Str(o, "etag"),
            JsonText.Str(o, "viewVersion"),
            ids,
            LanJson.LanInt(o, "pendingCount") ?? 0,
            LanJson.LanBool(o, "stale") ?? false,
            LanJson.LanBool(o, "cloudReachable") ?? false
        );
    }
}

public sealed record LanFeedSnapshot(
    string Kind, string Tag, LanFeedMeta Meta, JsonObject Data, string FromNode, long ReceivedAtMs)
{
    public IReadOnlyList<JsonObject> Orders =>
        (Data["orders"] as JsonArray is { } a ? a : new JsonArray()).OfType<JsonObject>().ToList();
}

/// <summary>
/// Transfer-level reassembly of chunked LAN feed results — transport concern only.
/// Not domain state: lives in the sync layer, which hands the app consumer fully
/// reassembled <see cref="LanFeedSnapshot"/>s. Keyed by feed kind; partial sequences
/// and error states are tracked separately so a new result for a kind fully replaces
/// whatever that kind had before.
/// </summary>
public sealed class LanFeedAssembler
{
    public static readonly IReadOnlyList<string> Kinds = ["orders-open", "kds-settings", "menu"];

    /// <summary>Drop an incomplete part sequence this long after its first part arrived.</summary>
    public const long AssembleTimeoutMs = 15_000;

    /// <summary>Refuse a tag that claims more parts than this at its first part — the assembly buffers every part's JSON in memory.</summary>
    public const int MaxParts = 32;

    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LanFeedSnapshot> _snapshots = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _errors = new(StringComparer.Ordinal);

    public LanFeedSnapshot? Snapshot(string kind) => _snapshots.GetValueOrDefault(kind);

    public string? Error(string kind) => _errors.GetValueOrDefault(kind);

    /// <summary>kind → install tag for every result currently held — the client sends this as <c>feedsHave</c>.</summary>
    public IReadOnlyDictionary<string, string> Have() =>
        _snapshots.ToDictionary(kv => kv.Key, kv => kv.Value.Tag, StringComparer.Ordinal);

    /// <summary>
    /// Feed one received frame in (non-matching frames are ignored). Returns true only
    /// when this call changed consumer-visible state — a completed snapshot, or a
    /// kind's error state becoming a new distinct status code. A <c>feed.same</c> confirm,
    /// a partial or duplicate feed part, an abandoned part sequence, or a repeat of the
    /// kind's current error code are transport noise — no consumer change — and return false.
    /// </summary>
    public bool Accept(JsonObject frame, long nowMs, string fromNode)
    {
        var kind = JsonText.Str(frame, "kind");
        if (kind == null || !Kinds.Contains(kind)) return false;
        switch (JsonText.Str(frame, "t"))
        {
            case "feed.same":
                // Nothing to install.
                return false;
            case "feed.err":
                // An error abandons any partial sequence for the kind but leaves the last complete
                // snapshot in place.
                _pending.Remove(kind);
                var code = JsonText.Str(frame, "code") ?? "error";
                // Returns false when the code repeats, so the consumer sees only distinct error
                // transitions. A missing code is stored as "error".
                if (_errors.GetValueOrDefault(kind) == code) return false;
                _errors[kind] = code;
                return true;
            case "feed":
                return AcceptPart(kind, frame, nowMs, fromNode);
            default:
                return false;
        }
    }

    private bool AcceptPart(string kind, JsonObject frame, long nowMs, string fromNode)
    {
        var tag = JsonText.Str(frame, "tag");
        if (tag == null || tag.Length == 0) return false;
        if (LanJson.LanInt(frame, "part") is not { } part || LanJson.LanInt(frame, "parts") is not { } parts) return false;
        // Part is zero-based, so with parts = 3 the valid indices are 0, 1 and 2.
        if (parts < 1 || parts > MaxParts || part < 0 || part >= parts) return false;
        if (frame["data"] is not JsonObject data ||
            LanFeedMeta.FromJson(frame["meta"] as JsonObject) is not { } meta) return false;
        // Only orders-open needs an "orders" array in every part; other kinds are joined through
        // the same path and contribute no orders when split.
        if (kind == "orders-open" && data["orders"] is not JsonArray)
            return false;

        // A different tag, a changed part count, or more than AssembleTimeoutMs since part 0
        // discards the buffered parts. With FirstAt 1000 and timeout 15000, a part at 16001
        // restarts; at 16000 it still joins.
        if (_pending.TryGetValue(kind, out var p) &&
            (p.Tag != tag || nowMs - p.FirstAt > AssembleTimeoutMs || p.Parts != parts))
        { _pending.Remove(kind); p = null; } // superseded or overdue — start over
        if (p == null)
        {
            if (part != 0) return false; // mid-sequence part with no start (e.g. the pending was just expired)
            p = new Pending(tag, parts, nowMs, meta);
            _pending[kind] = p;
        }
        // Parts must arrive strictly in order 0..parts-1: the expected index equals the count
        // already buffered. A repeat or a gap drops the whole sequence, so the bridge must resend
        // from part 0.
        if (part != p.Data.Count) { _pending.Remove(kind); return false; } // duplicate or out-of-order — abandon

        p.Data.Add(data);
        if (p.Data.Count < p.Parts) return false; // partial — nothing consumer-visible yet
        _pending.Remove(kind);
        // The snapshot keeps the meta from part 0; meta on later parts is parsed only to validate
        // the frame.
        _snapshots[kind] = new LanFeedSnapshot(kind, p.Tag, p.Meta, Join(kind, p.Data), fromNode, nowMs);
        // A completed result clears the kind's error, so a later identical error code counts as a
        // change again.
        _errors.Remove(kind);
        return true;
    }

    private static JsonObject Join(string kind, List<JsonObject> parts)
    {
        // A single part is installed as the whole data object, keeping any fields besides
        // "orders". With several parts only the "orders" arrays are concatenated in part order and
        // every other field is dropped, so multi-part feeds carry only orders.
        if (parts.Count == 1) return (JsonObject)parts[0].DeepClone();
        var orders = new JsonArray();
        foreach (var part in parts)
            foreach (var order in part["orders"] as JsonArray ?? new JsonArray())
                orders.Add(order?.DeepClone());
        return new JsonObject { ["orders"] = orders };
    }

    /// <summary>Install a snapshot the app already holds (its own instant local compose on open) so the first LAN frame overwrites it wholesale rather than competing.</summary>
    public void Seed(LanFeedSnapshot snapshot) => _snapshots[snapshot.Kind] = snapshot;

    public void Clear()
    {
        _pending.Clear();
        _snapshots.Clear();
        _errors.Clear();
    }

    private sealed class Pending(string tag, int parts, long firstAt, LanFeedMeta meta)
    {
        public string Tag { get; } = tag;
        public int Parts { get; } = parts;
        public long FirstAt { get; } = firstAt;
        public LanFeedMeta Meta { get; } = meta;
        public List<JsonObject> Data { get; } = [];
    }
}
