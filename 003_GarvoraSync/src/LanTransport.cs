/*
 * Turns a handshaken ILanLink into a message channel and supplies the JSON codec used on the wire.
 * LanSecureLink serializes each outgoing JsonObject with LanJson.Write, seals it with the transmit
 * cipher and sends it under a lock. It opens each incoming frame with the receive cipher and
 * parses it with LanJson.Parse. LanJson writes JSON deterministically in insertion order and reads
 * typed fields as null on any mismatch instead of throwing.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// A link after a successful handshake: every frame is sealed with the
/// session cipher for its own direction, and a frame that does not open
/// or does not parse closes the link.
/// </summary>
public sealed class LanSecureLink
{
    private readonly LanFrameCipher _tx;
    private readonly LanFrameCipher _rx;
    /// <summary>
    /// Allows one sender at a time; sealing and sending share the lock, so frames reach the link in
    /// the order they were sealed.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    internal LanSecureLink(ILanLink link, string keyId, LanFrameCipher tx, LanFrameCipher rx, int version = 1, LanPeerCert? peer = null)
    {
        Link = link;
        KeyId = keyId;
        _tx = tx;
        _rx = rx;
        Version = version;
        Peer = peer;
    }

    public ILanLink Link { get; }
    public string KeyId { get; }
    public int Version { get; }
    public LanPeerCert? Peer { get; }
    public string Remote => Link.Remote;

    public Task SendAsync(JsonObject msg) => SendTextAsync(LanJson.Write(msg));

    internal async Task SendTextAsync(string text)
    {
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Seal returning null is treated as an exhausted session: the send throws a
            // LanException with code "closed", and nothing is written to the link.
            var sealedFrame = _tx.Seal(LanCrypto.Utf8(text)) ?? throw new LanException("closed", "session exhausted", null);
            await Link.SendAsync(sealedFrame).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Receiving takes no lock, so concurrent callers are not serialized; null means either the
    /// peer closed the link or a bad frame closed it here.
    /// </summary>
    public async Task<JsonObject?> ReceiveAsync()
    {
        var frame = await Link.ReceiveAsync().ConfigureAwait(false);
        if (frame == null) return null;

        var plain = _rx.Open(frame);
        var msg = plain == null ? null : LanJson.Parse(plain);
        if (msg == null)
        {
            Link.Close();
            return null;
        }
        return msg;
    }

    public void Close() => Link.Close();
}

/// <summary>
/// JSON helpers for the LAN wire: a deterministic writer and tolerant
/// typed readers that return null instead of throwing.
/// </summary>
public static class LanJson
{
    /// <summary>
    /// Keys come out in the JsonObject's enumeration order with no added whitespace, so the same
    /// object built the same way always gives the same text.
    /// </summary>
    public static string Write(JsonObject o)
    {
        var sb = new StringBuilder();
        WriteTo(sb, o);
        return sb.ToString();
    }

    private static void WriteTo(StringBuilder sb, JsonNode? node)
    {
        switch (node)
        {
            case null:
                sb.Append("null");
                return;
            case JsonObject obj:
                sb.Append('{');
                var first = true;
                foreach (var pair in obj)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(JsonText.Quote(pair.Key)).Append(':');
                    WriteTo(sb, pair.Value);
                }
                sb.Append('}');
                return;
            case JsonArray arr:
                sb.Append('[');
                for (var i = 0; i < arr.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteTo(sb, arr[i]);
                }
                sb.Append(']');
                return;
            // String values are quoted through JsonText.Quote; numbers, booleans and other values
            // go through JsonText.Write.
            case JsonValue v when v.GetValueKind() == JsonValueKind.String:
                sb.Append(JsonText.Quote(v.GetValue<string>()));
                return;
            default:
                sb.Append(JsonText.Write(node));
                return;
        }
    }

    /// <summary>
    /// Returns null when the top level is not an object, for example an array or a bare number, and
    /// also on malformed JSON or invalid UTF-8.
    /// </summary>
    public static JsonObject? Parse(byte[] bytes)
    {
        try
        {
            return JsonNode.Parse(new ReadOnlySpan<byte>(bytes)) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public static JsonObject? Parse(string? text) =>
        text == null ? null : Parse(Encoding.UTF8.GetBytes(text));

    public static int? LanInt(this JsonObject o, string k)
    {
        // Out-of-range values return null rather than wrapping: 3000000000 yields null.
        if (LanLong(o, k) is long l && l >= int.MinValue && l <= int.MaxValue)
            return (int)l;
        return null;
    }

    public static long? LanLong(this JsonObject o, string k)
    {
        // Only JSON numbers count; a string such as "1" returns null.
        if (o[k] is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return null;

        if (v.TryGetValue(out JsonElement el))
        {
            if (el.TryGetInt64(out var l)) return l;
            // Doubles are accepted only when whole and below 9e15 in magnitude: 2.0 gives 2, while
            // 1.5 and 1e20 give null.
            var d = el.GetDouble();
            if (d != Math.Round(d) || !(Math.Abs(d) < 9e15)) return null;
            return (long)d;
        }
        // Covers values built in code rather than parsed, trying long, then int, then a whole
        // double.
        if (v.TryGetValue(out long asLong)) return asLong;
        if (v.TryGetValue(out int asInt)) return asInt;
        if (v.TryGetValue(out double asDouble) && asDouble == Math.Round(asDouble) && Math.Abs(asDouble) < 9e15)
            return (long)asDouble;
        return null;
    }

    public static bool? LanBool(this JsonObject o, string k)
    {
        // Only the true and false literals count; 1 or "true" return null.
        if (o[k] is not JsonValue v) return null;
        var kind = v.GetValueKind();
        if (kind == JsonValueKind.True) return true;
        if (kind == JsonValueKind.False) return false;
        return null;
    }

    public static byte[]? LanBytes(this JsonObject o, string k)
    {
        // A missing or non-string field gives null; otherwise the result is whatever LanB64.Decode
        // returns.
        var s = JsonText.Str(o, k);
        return s == null ? null : LanB64.Decode(s);
    }
}
