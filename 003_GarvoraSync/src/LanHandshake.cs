/*
 * Runs the mutual shared-key handshake over an ILanLink, from either the client or the server
 * side, and yields a LanSecureLink or a failure code. The client sends a hello, checks the
 * server's challenge and proof, then sends its own proof. The server validates the hello, picks a
 * key, challenges, and checks the client proof. Both sides derive the same two session keys from
 * the transcript and assign them in opposite directions. Public entry points close the link on any
 * failure, so the inner step methods only return codes.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// Transport trust. Before any work is exchanged both sides prove they hold
/// the same shared key: the client says hello with the key ids it offers and
/// its nonce, the server answers with a challenge naming the chosen key, its
/// own nonce and a proof over the transcript, and the client replies with its
/// proof. Only then are directional session ciphers derived.
///
/// The handshake talks to ILanLink, so it runs over any link shape.
/// </summary>
public static class LanHandshake
{
    /// <summary>
    /// Failure codes carried in LanHandshakeResult.Failed and in "deny" messages; a client that
    /// receives a deny adopts the server's code.
    /// </summary>
    public const string UnknownKey = "unknown_key";
    public const string BadProof = "bad_proof";
    public const string ProtocolError = "protocol";
    public const string Closed = "closed";

    /// <summary>
    /// Size cap for plaintext handshake frames; ReceiveJson turns a larger frame into a null
    /// message, which callers report as ProtocolError rather than Closed.
    /// </summary>
    internal const int MaxPlainFrame = 4096;

    /// <summary>
    /// Direction labels handed to each direction's LanFrameCipher, so client-to-server and
    /// server-to-client frames use different labels.
    /// </summary>
    internal static readonly byte[] AadC2S = LanCrypto.Utf8("garvora-lan/v1 c2s");
    internal static readonly byte[] AadS2C = LanCrypto.Utf8("garvora-lan/v1 s2c");

    public static async Task<LanHandshakeResult> ClientAsync(ILanLink link, LanKeyRing ring, ILanRandom? rnd = null)
    {
        // ClientSteps never closes the link itself, so every failure path is closed here, in one
        // place.
        var result = await ClientSteps(link, ring, rnd ?? SystemLanRandom.Instance).ConfigureAwait(false);
        if (result is LanHandshakeResult.Failed) link.Close();
        return result;
    }

    private static async Task<LanHandshakeResult> ClientSteps(ILanLink link, LanKeyRing ring, ILanRandom rnd)
    {
        var nc = LanCrypto.RandomNonce(rnd);
        var kids = new JsonArray();
        foreach (var k in ring.Keys) kids.Add(k.Id);

        var hello = new JsonObject
        {
            ["t"] = "hello",
            ["v"] = 1,
            ["kids"] = kids,
            ["nc"] = LanB64.Encode(nc),
        };
        if (!await TrySend(link, hello).ConfigureAwait(false)) return Fail(Closed);

        // A closed link and an unusable message are told apart so the failure reports Closed
        // rather than ProtocolError.
        var (closed, challenge) = await ReceiveJson(link, MaxPlainFrame).ConfigureAwait(false);
        if (closed) return Fail(Closed);
        if (challenge == null) return Fail(ProtocolError);
        // A deny without a "code" field falls back to ProtocolError.
        if (JsonText.Str(challenge, "t") == "deny") return Fail(JsonText.Str(challenge, "code") ?? ProtocolError);
        if (JsonText.Str(challenge, "t") != "challenge" || challenge.LanInt("v") != 1) return Fail(ProtocolError);

        var kid = JsonText.Str(challenge, "kid");
        // The server picks the key; the client only goes on if that id is in its own ring.
        var key = kid == null ? null : ring.ById(kid);
        if (key == null) return Fail(UnknownKey);

        var ns = challenge.LanBytes("ns");
        // The server nonce must be exactly 32 bytes, the same length the server demands of the
        // client nonce.
        if (ns == null || ns.Length != 32) return Fail(ProtocolError);
        var ps = challenge.LanBytes("ps");
        if (ps == null) return Fail(ProtocolError);

        var th = LanCrypto.Transcript(key.Id, nc, ns);
        // The client checks the server's proof before it sends its own, so it reveals nothing
        // keyed to a server that failed to prove the key; the comparison is constant-time.
        if (!LanCrypto.ConstantTimeEquals(ps, LanCrypto.ServerProof(key.Key, th))) return Fail(BadProof);

        var proof = new JsonObject
        {
            ["t"] = "proof",
            ["pc"] = LanB64.Encode(LanCrypto.ClientProof(key.Key, th)),
        };
        if (!await TrySend(link, proof).ConfigureAwait(false)) return Fail(Closed);

        // The client seals outgoing frames with c2s and opens incoming ones with s2c; ServerSteps
        // builds the mirror pairing.
        var (c2s, s2c) = LanCrypto.SessionKeys(key.Key, th);
        return new LanHandshakeResult.Ok(new LanSecureLink(link, key.Id, new LanFrameCipher(c2s, AadC2S), new LanFrameCipher(s2c, AadS2C), 1, null));
    }

    public static async Task<LanHandshakeResult> ServerAsync(ILanLink link, LanKeyRing ring, ILanRandom? rnd = null)
    {
        var (closed, hello) = await ReceiveJson(link, MaxPlainFrame).ConfigureAwait(false);
        // Handled here rather than in ServerSteps, where a null hello would be reported as
        // ProtocolError instead of Closed.
        if (closed)
        {
            link.Close();
            return Fail(Closed);
        }
        return await ServerHelloAsync(link, ring, hello, rnd).ConfigureAwait(false);
    }

    /// <summary>
    /// Entry point for callers that have already read the hello, for example through
    /// ReceiveHelloAsync.
    /// </summary>
    public static async Task<LanHandshakeResult> ServerHelloAsync(ILanLink link, LanKeyRing ring, JsonObject? hello, ILanRandom? rnd = null)
    {
        var result = await ServerSteps(link, ring, hello, rnd ?? SystemLanRandom.Instance).ConfigureAwait(false);
        if (result is LanHandshakeResult.Failed) link.Close();
        return result;
    }

    /// <summary>
    /// Uses a 16384-byte cap instead of MaxPlainFrame, so a first message up to four times the
    /// handshake cap can still be parsed.
    /// </summary>
    internal static async Task<(bool Closed, JsonObject? Msg)> ReceiveHelloAsync(ILanLink link) =>
        await ReceiveJson(link, 16384).ConfigureAwait(false);

    internal static async Task<LanHandshakeResult> DenyAsync(ILanLink link, string code)
    {
        // The deny is sent best-effort; a send failure is ignored and the link is closed either
        // way.
        await TrySend(link, new JsonObject { ["t"] = "deny", ["code"] = code }).ConfigureAwait(false);
        link.Close();
        return Fail(code);
    }

    private static async Task<LanHandshakeResult> ServerSteps(ILanLink link, LanKeyRing ring, JsonObject? hello, ILanRandom rnd)
    {
        if (hello == null || JsonText.Str(hello, "t") != "hello" || hello.LanInt("v") != 1) return Fail(ProtocolError);

        var nc = hello.LanBytes("nc");
        if (nc == null || nc.Length != 32) return Fail(ProtocolError);

        // Only the first 8 entries are read, non-string entries are skipped, and duplicates
        // collapse; ids match by ordinal, case-sensitive comparison.
        var offered = new HashSet<string>(StringComparer.Ordinal);
        if (hello["kids"] is JsonArray kids)
        {
            foreach (var node in kids.Take(8))
            {
                if (node is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                    offered.Add(v.GetValue<string>());
            }
        }

        // The server ring's order decides, not the client's offer order: with ring [a, b] and an
        // offer of [b, a], key a is chosen.
        var key = ring.Keys.FirstOrDefault(k => offered.Contains(k.Id));
        if (key == null)
        {
            // The link is not closed here; ServerHelloAsync closes it after this Failed result
            // comes back.
            await TrySend(link, new JsonObject { ["t"] = "deny", ["code"] = UnknownKey }).ConfigureAwait(false);
            return Fail(UnknownKey);
        }

        var ns = LanCrypto.RandomNonce(rnd);
        var th = LanCrypto.Transcript(key.Id, nc, ns);
        var challenge = new JsonObject
        {
            ["t"] = "challenge",
            ["v"] = 1,
            ["kid"] = key.Id,
            ["ns"] = LanB64.Encode(ns),
            ["ps"] = LanB64.Encode(LanCrypto.ServerProof(key.Key, th)),
        };
        if (!await TrySend(link, challenge).ConfigureAwait(false)) return Fail(Closed);

        var (closed, proof) = await ReceiveJson(link, MaxPlainFrame).ConfigureAwait(false);
        if (closed) return Fail(Closed);

        // A missing message, a wrong type, or an absent or non-string "pc" all end as
        // ProtocolError.
        var pc = proof == null || JsonText.Str(proof, "t") != "proof" ? null : proof.LanBytes("pc");
        if (pc == null) return Fail(ProtocolError);
        if (!LanCrypto.ConstantTimeEquals(pc, LanCrypto.ClientProof(key.Key, th))) return Fail(BadProof);

        var (c2s, s2c) = LanCrypto.SessionKeys(key.Key, th);
        // Mirror of the client pairing: the server seals with s2c and opens with c2s.
        return new LanHandshakeResult.Ok(new LanSecureLink(link, key.Id, new LanFrameCipher(s2c, AadS2C), new LanFrameCipher(c2s, AadC2S), 1, null));
    }

    internal static LanHandshakeResult Fail(string code) => new LanHandshakeResult.Failed(code);

    internal static async Task<bool> TrySend(ILanLink link, JsonObject o)
    {
        try
        {
            // Only IOException counts as a closed link; any other exception from SendAsync
            // propagates to the caller.
            await link.SendAsync(LanCrypto.Utf8(LanJson.Write(o))).ConfigureAwait(false);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    internal static async Task<(bool Closed, JsonObject? Msg)> ReceiveJson(ILanLink link, int max = MaxPlainFrame)
    {
        var bytes = await link.ReceiveAsync().ConfigureAwait(false);
        // A null frame from the link means the peer closed it.
        if (bytes == null) return (true, null);
        // An oversized frame is not parsed at all; a frame that parses to something other than a
        // JSON object also yields a null message.
        return bytes.Length > max ? (false, null) : (false, LanJson.Parse(bytes));
    }
}
