/*
 * Runs the LAN v2 handshake between a client and a server. The client sends a hello carrying its
 * ephemeral P-256 key, a nonce and a scope HMAC. The server checks that HMAC, then answers with
 * its own ephemeral key, a nonce and a sealed box holding its certificate and signature. The
 * client verifies that box and returns a sealed proof with its certificate and signature. Both
 * sides derive handshake keys from the ECDH secret and the first transcript, fold each
 * certificate's hash into the transcript, and derive session keys from the final value. The public
 * entry points wrap the step methods, turn IOException into "closed" and close the link on any
 * failure.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>
/// Handshake LAN v2 — P-256 efêmero + HKDF + LanFrameCipher pareado.
/// </summary>
public static class LanHandshakeV2
{
    /// <summary>
    /// Sent as "v" in both hello and challenge; any mismatch fails with "protocol".
    /// </summary>
    public const int Version = 2;
    public const string Label = "garvora-lan/v2";
    public const string UnknownScope = "unknown_scope";
    public const string Self = "self";
    public const string UnsupportedVersion = "unsupported_version";
    /// <summary>
    /// Size limit handed to ReceiveJson for each inbound handshake frame.
    /// </summary>
    public const int MaxFrame = 16384;

    /// <summary>
    /// These labels do two jobs: they are the HKDF info for the handshake keys and the AAD when
    /// sealing or opening boxes. A box sealed for one direction therefore won't open as the other.
    /// </summary>
    private static readonly byte[] AadHsC2S = LanCrypto.Utf8("garvora-lan/v2 hs c2s");
    private static readonly byte[] AadHsS2C = LanCrypto.Utf8("garvora-lan/v2 hs s2c");
    /// <summary>
    /// The same two roles for the session ciphers.
    /// </summary>
    internal static readonly byte[] AadC2S = LanCrypto.Utf8("garvora-lan/v2 c2s");
    internal static readonly byte[] AadS2C = LanCrypto.Utf8("garvora-lan/v2 s2c");

    // ---- derivação (exposta para testes com vetores congelados) ----

    public static byte[] Scope(string iss, string brand, string ownerId, string locationId)
        => LanCrypto.Sha256(LanCrypto.Utf8("garvora-lan/v2 scope"), Z, LanCrypto.Utf8(iss), Z, LanCrypto.Utf8(brand),
            Z, LanCrypto.Utf8(ownerId), Z, LanCrypto.Utf8(locationId));

    /// <summary>
    /// One zero byte between variable-length fields, so that ("ab","c") and ("a","bc") hash
    /// differently.
    /// </summary>
    private static readonly byte[] Z = [0x00];

    /// <summary>
    /// Keeps the first 8 bytes of a separately labelled hash of the scope, giving 16 hex
    /// characters.
    /// </summary>
    public static string Tag(byte[] scope)
        => LanCrypto.Hex(LanCrypto.Sha256(LanCrypto.Utf8("garvora-lan/v2 tag"), scope).AsSpan(0, 8));

    /// <summary>
    /// HMAC keyed by the scope over a label, the client nonce and the client's JCS key bytes. The
    /// server recomputes it to check that the client holds the same scope.
    /// </summary>
    internal static byte[] HelloProof(byte[] scope, byte[] nc, byte[] epk)
        => LanCrypto.Hmac(scope, LanCrypto.Utf8("garvora-lan/v2 hello"), nc, epk);

    /// <summary>
    /// Both sides must pass client key, server key, client nonce, server nonce and scope in this
    /// order. The two nonces have no separator because each is checked or generated at 32 bytes.
    /// </summary>
    internal static byte[] Transcript1(byte[] epkC, byte[] epkS, byte[] nc, byte[] ns, byte[] scope)
        => LanCrypto.Sha256(LanCrypto.Utf8(Label), Z, epkC, Z, epkS, Z, nc, ns, scope);

    /// <summary>
    /// Chains the SHA-256 of a certificate string onto the running hash. The server's certificate
    /// goes in first (th2/thS), then the client's (thC).
    /// </summary>
    internal static byte[] Extend(byte[] th, string cert)
        => LanCrypto.Sha256(th, LanCrypto.Sha256(LanCrypto.Utf8(cert)));

    /// <summary>
    /// Distinct prefixes for server and client mean a signature made for one role can't be accepted
    /// as the other.
    /// </summary>
    internal static byte[] ServerSigned(byte[] th) => [.. LanCrypto.Utf8("garvora-lan/v2 server"), .. th];

    internal static byte[] ClientSigned(byte[] th) => [.. LanCrypto.Utf8("garvora-lan/v2 client"), .. th];

    /// <summary>
    /// Two 32-byte keys, one per direction, from the same secret and transcript.
    /// </summary>
    internal static (byte[] HsC2S, byte[] HsS2C) HsKeys(byte[] z, byte[] th1)
        => (LanCrypto.Hkdf(z, th1, AadHsC2S, 32), LanCrypto.Hkdf(z, th1, AadHsS2C, 32));

    internal static (byte[] C2S, byte[] S2C) SessionKeys(byte[] z, byte[] th)
        => (LanCrypto.Hkdf(z, th, AadC2S, 32), LanCrypto.Hkdf(z, th, AadS2C, 32));

    // ---- cliente ----

    public static Task<LanHandshakeResult> ClientAsync(ILanLink link, ILanV2Credentials cred, ILanRandom? rnd = null)
        => ClientAsync(link, cred, rnd, null);

    /// <summary>
    /// The internal overload lets a caller inject a fixed ephemeral key; otherwise a new one is
    /// generated and the system random source is used.
    /// </summary>
    internal static async Task<LanHandshakeResult> ClientAsync(
        ILanLink link, ILanV2Credentials cred, ILanRandom? rnd, LanEphemeral? ephemeral)
    {
        LanHandshakeResult result;
        try {
            result = await ClientSteps(link, cred, rnd ?? SystemLanRandom.Instance, ephemeral ?? LanEphemeral.Generate())
                .ConfigureAwait(false);
        } catch (IOException) {
            result = LanHandshake.Fail("closed");
        }
        // A failed result closes the link; on success the link stays open inside LanSecureLink.
        if (result is LanHandshakeResult.Failed) link.Close();
        return result;
    }

    private static async Task<LanHandshakeResult> ClientSteps(
        ILanLink link, ILanV2Credentials cred, ILanRandom rnd, LanEphemeral eph)
    {
        // The client disposes the ephemeral when the steps end, including one that was injected.
        using var _ = eph;
        var nc = LanCrypto.RandomNonce(rnd);
        var epkC = eph.Jcs;
        // Timing starts before the hello is sent and is read as soon as the challenge arrives, so
        // rttMs covers one round trip.
        var rtt = Stopwatch.StartNew();

        if (!await LanHandshake.TrySend(link, new JsonObject {
            ["t"] = "hello", ["v"] = Version, ["epk"] = eph.Json(),
            ["nc"] = LanB64.Encode(nc), ["sp"] = LanB64.Encode(HelloProof(cred.Scope, nc, epkC)),
        }).ConfigureAwait(false)) return LanHandshake.Fail("closed");

        var (closed, chal) = await LanHandshake.ReceiveJson(link, MaxFrame).ConfigureAwait(false);
        var rttMs = rtt.ElapsedMilliseconds;
        if (closed) return LanHandshake.Fail("closed");
        if (chal == null) return LanHandshake.Fail("protocol");
        // A deny from the server becomes the client's failure code; a deny without a code becomes
        // "protocol".
        if (JsonText.Str(chal, "t") == "deny")
            return LanHandshake.Fail(JsonText.Str(chal, "code") ?? "protocol");
        if (JsonText.Str(chal, "t") != "challenge" || LanJson.LanInt(chal, "v") != Version)
            return LanHandshake.Fail("protocol");
        var ns = LanJson.LanBytes(chal, "ns");
        if (ns is not { Length: 32 }) return LanHandshake.Fail("protocol");
        if (ParseJwk(chal["epk"]) is not { } epkS)
            return LanHandshake.Fail("protocol");
        // Agree returns null when the server's key is not a usable point.
        if (eph.Agree(epkS) is not { } z)
            return LanHandshake.Fail("protocol");

        var epkSjcs = epkS.Jcs();
        var th1 = Transcript1(epkC, epkSjcs, nc, ns, cred.Scope);
        var (hsC2S, hsS2C) = HsKeys(z, th1);

        // A box that won't open under the handshake key is reported as "bad_proof" rather than
        // "protocol".
        var srvInner = OpenBox(chal, hsS2C, AadHsS2C);
        if (srvInner == null) return LanHandshake.Fail("bad_proof");
        var srvCert = JsonText.Str(srvInner, "cert");
        if (srvCert == null) return LanHandshake.Fail("protocol");
        var ps = LanJson.LanBytes(srvInner, "ps");
        if (ps == null) return LanHandshake.Fail("protocol");

        LanPeerCert peer;
        // The credentials decide whether the certificate is accepted, before any signature is
        // checked. A result that is neither Ok nor Denied fails as "protocol".
        switch (cred.VerifyPeer(srvCert))
        {
            case LanPeerCheck.Ok o: peer = o.Cert; break;
            case LanPeerCheck.Denied d: return LanHandshake.Fail(d.Code);
            default: return LanHandshake.Fail("protocol");
        }
        var th2 = Extend(th1, srvCert);
        // The signature covers the server label plus th2. It must verify under the public key from
        // the accepted certificate, binding that certificate to this transcript.
        if (!EcKeys.VerifyEs256(peer.PublicKey, ServerSigned(th2), ps))
            return LanHandshake.Fail("bad_proof");

        // AN16: carimbo do servidor sob PoP. time ausente não quebra o handshake.
        if (JsonText.Str(srvInner, "time") is { Length: > 0 } srvTime)
        {
            // The client nonce is passed in base64 with the measured RTT. Any exception is
            // swallowed, so an observer can't abort the handshake.
            try { cred.PeerTime(peer, srvTime, LanB64.Encode(nc), rttMs); }
            catch (Exception) { /* observação best-effort; falha aqui não aborta o LAN */ }
        }

        // Matches the server's Extend(thS, cliCert), so both sides reach the same thC.
        var thC = Extend(th2, cred.Certificate);
        var pc = cred.Sign(ClientSigned(thC));
        var pcInner = new JsonObject { ["cert"] = cred.Certificate, ["pc"] = LanB64.Encode(pc) };

        if (!await LanHandshake.TrySend(link, new JsonObject
        {
            ["t"] = "proof", ["box"] = LanB64.Encode(Seal(hsC2S, AadHsC2S, pcInner)),
        }).ConfigureAwait(false)) return LanHandshake.Fail("closed");

        // Session keys come from the final transcript, which includes both certificates.
        var (c2s, s2c) = SessionKeys(z, thC);
        // The server builds the same two ciphers but passes them in swapped order.
        return new LanHandshakeResult.Ok(new LanSecureLink(
            link, "v2", new LanFrameCipher(c2s, AadC2S), new LanFrameCipher(s2c, AadS2C), Version, peer));
    }

    // ---- servidor ----

    public static Task<LanHandshakeResult> ServerAsync(
        ILanLink link, ILanV2Credentials cred, JsonObject? hello, ILanRandom? rnd = null)
        => ServerAsync(link, cred, hello, rnd, null);

    /// <summary>
    /// Unlike the client, the server receives the hello already parsed by its caller.
    /// </summary>
    internal static async Task<LanHandshakeResult> ServerAsync(
        ILanLink link, ILanV2Credentials cred, JsonObject? hello, ILanRandom? rnd, LanEphemeral? ephemeral)
    {
        LanHandshakeResult result;
        try {
            result = await ServerSteps(link, cred, hello, rnd ?? SystemLanRandom.Instance, ephemeral)
                .ConfigureAwait(false);
        } catch (IOException) {
            result = LanHandshake.Fail("closed");
        }
        if (result is LanHandshakeResult.Failed) link.Close();
        return result;
    }

    private static async Task<LanHandshakeResult> ServerSteps(
        ILanLink link, ILanV2Credentials cred, JsonObject? hello, ILanRandom rnd, LanEphemeral? ephemeral)
    {
        using var _ = ephemeral;
        // A null or malformed hello fails without sending anything back.
        if (hello == null || JsonText.Str(hello, "t") != "hello"
            || LanJson.LanInt(hello, "v") != Version)
            return LanHandshake.Fail("protocol");
        var nc = LanJson.LanBytes(hello, "nc");
        if (nc is not { Length: 32 }) return LanHandshake.Fail("protocol");
        if (ParseJwk(hello["epk"]) is not { } epkC)
            return LanHandshake.Fail("protocol");
        var epkCjcs = epkC.Jcs();
        var sp = LanJson.LanBytes(hello, "sp");
        if (sp == null) return LanHandshake.Fail("protocol");
        // 16.6: prova de escopo antes de qualquer EC/chave; escopo errado não ganha canal nem deny opaco.
        if (!LanCrypto.ConstantTimeEquals(sp, HelloProof(cred.Scope, nc, epkCjcs)))
            return await LanHandshake.DenyAsync(link, UnknownScope).ConfigureAwait(false);

        // A key is generated only when none was injected, and the finally block disposes only that
        // one. An injected key is disposed by the using above.
        var eph = ephemeral == null ? LanEphemeral.Generate() : null;
        try
        {
            var e = ephemeral ?? eph!;
            var z = e.Agree(epkC);
            if (z == null) return LanHandshake.Fail("protocol");

            // A fresh server nonce, so th1 differs even if the client reuses its nonce.
            var ns = LanCrypto.RandomNonce(rnd);
            var th1 = Transcript1(epkCjcs, e.Jcs, nc, ns, cred.Scope);
            var (hsC2S, hsS2C) = HsKeys(z, th1);
            // Equals the client's th2, because the same certificate string is folded in.
            var thS = Extend(th1, cred.Certificate);
            var ps = cred.Sign(ServerSigned(thS));
            var srvInner = new JsonObject { ["cert"] = cred.Certificate, ["ps"] = LanB64.Encode(ps) };

            if (!await LanHandshake.TrySend(link, new JsonObject
            {
                ["t"] = "challenge", ["v"] = Version, ["epk"] = e.Json(),
                ["ns"] = LanB64.Encode(ns), ["box"] = LanB64.Encode(Seal(hsS2C, AadHsS2C, srvInner)),
            }).ConfigureAwait(false)) return LanHandshake.Fail("closed");

            var (closed, proof) = await LanHandshake.ReceiveJson(link, MaxFrame).ConfigureAwait(false);
            if (closed) return LanHandshake.Fail("closed");
            if (proof == null || JsonText.Str(proof, "t") != "proof")
                return LanHandshake.Fail("protocol");
            var cliInner = OpenBox(proof, hsC2S, AadHsC2S);
            // On the server, a bad box or signature or a refused certificate sends a deny with the
            // code, whereas the client side only fails locally.
            if (cliInner == null) return await LanHandshake.DenyAsync(link, "bad_proof").ConfigureAwait(false);
            var cliCert = JsonText.Str(cliInner, "cert");
            if (cliCert == null) return LanHandshake.Fail("protocol");
            var pc = LanJson.LanBytes(cliInner, "pc");
            if (pc == null) return LanHandshake.Fail("protocol");

            LanPeerCert peer;
            switch (cred.VerifyPeer(cliCert))
            {
                case LanPeerCheck.Ok o: peer = o.Cert; break;
                case LanPeerCheck.Denied d: return await LanHandshake.DenyAsync(link, d.Code).ConfigureAwait(false);
                default: return LanHandshake.Fail("protocol");
            }
            var thC = Extend(thS, cliCert);
            if (!EcKeys.VerifyEs256(peer.PublicKey, ClientSigned(thC), pc))
                return await LanHandshake.DenyAsync(link, "bad_proof").ConfigureAwait(false);

            var (c2s, s2c) = SessionKeys(z, thC);
            // Cipher order is the reverse of the client's, so each side pairs its ciphers with the
            // opposite direction.
            return new LanHandshakeResult.Ok(new LanSecureLink(
                link, "v2", new LanFrameCipher(s2c, AadS2C), new LanFrameCipher(c2s, AadC2S), Version, peer));
        }
        finally { eph?.Dispose(); }
    }

    // ---- selo/abertura dos envelopes (inner JSON) ----

    internal static byte[] Seal(byte[] key, byte[] aad, JsonObject o)
        => new LanFrameCipher(key, aad).Seal(LanCrypto.Utf8(LanJson.Write(o)))
           ?? throw new InvalidOperationException("box");

    /// <summary>
    /// Returns null when "box" is missing or fails to open. Otherwise it returns whatever
    /// LanJson.Parse yields.
    /// </summary>
    private static JsonObject? OpenBox(JsonObject msg, byte[] key, byte[] aad)
    {
        var box = LanJson.LanBytes(msg, "box");
        if (box == null) return null;
        var pt = new LanFrameCipher(key, aad).Open(box);
        if (pt == null) return null;
        return LanJson.Parse(pt);
    }

    /// <summary>JWK efêmero inbound: chave/valores JSON-string (contrato LAN) → EcJwk.</summary>
    internal static EcJwk? ParseJwk(JsonNode? node)
    {
        // Anything other than an object is rejected.
        if (node is not JsonObject o) return null;
        var map = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var (k, v) in o)
        {
            // A single non-string member rejects the whole key, so numeric or nested values never
            // reach EcKeys.
            if (v is not JsonValue jv || jv.GetValueKind() != JsonValueKind.String) return null;
            map[k] = jv.GetValue<string>();
        }
        // Only the first element of the parsed tuple is used; a parse rejection becomes null.
        try { return EcKeys.ParseJwk(map).Item1; }
        catch (AutonomyException) { return null; }
    }
}

/// <summary>Par de chaves P-256 efêmero para o acordo ECDH. Dispose libera a chave.</summary>
public sealed class LanEphemeral : IDisposable
{
    /// <summary>
    /// Owned exclusively by this instance and released by Dispose.
    /// </summary>
    private readonly ECDiffieHellman _dh;

    private LanEphemeral(ECDiffieHellman dh)
    {
        _dh = dh;
        // The public point is exported once, and its JCS bytes are computed once. Those same bytes
        // feed the transcript and the hello proof.
        Jwk = EcJwk.Of(dh.ExportParameters(false).Q);
        Jcs = Jwk.Jcs();
    }

    public EcJwk Jwk { get; }
    public byte[] Jcs { get; }

    /// <summary>
    /// The wire form of the public key: exactly four string members taken from Jwk.
    /// </summary>
    public JsonObject Json() => new()
    {
        ["crv"] = Jwk.Crv, ["kty"] = Jwk.Kty, ["x"] = Jwk.X, ["y"] = Jwk.Y,
    };

    /// <summary>
    /// Each call yields a new random key pair on P-256.
    /// </summary>
    public static LanEphemeral Generate()
        => new(ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>Vetor de teste: escalar fixo → parâmetros determinísticos.</summary>
    internal static LanEphemeral FromPrivate(byte[] d, EcJwk jwk)
        => new(ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = d,
            Q = new ECPoint { X = B64u.Decode(jwk.X), Y = B64u.Decode(jwk.Y) },
        }));

    /// <summary>Acordo ECDH com o par; null se o par não é um ponto válido.</summary>
    public byte[]? Agree(EcJwk peer)
    {
        try
        {
            // The peer's key is rebuilt as a temporary ECDH object. Both parsing and agreement
            // errors collapse to null.
            using var pub = ECDiffieHellman.Create(EcKeys.PublicKey(peer));
            return _dh.DeriveRawSecretAgreement(pub.PublicKey);
        }
        catch (AutonomyException) { return null; }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// After Dispose, Agree can no longer use the private key.
    /// </summary>
    public void Dispose() => _dh.Dispose();
}
