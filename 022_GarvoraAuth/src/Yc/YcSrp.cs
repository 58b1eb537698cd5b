using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Konscious.Security.Cryptography;
using Garvora.Auth.Net;

namespace Garvora.Auth.Yc;

/// <summary>
/// SRP-6a over RFC 5054 2048-bit group, H = SHA-256, verifier via Argon2id.
///
/// x = H(salt || Argon2id(master_password)) and v = g^x.
/// The stored record carries the salt as base64 of the raw bytes fed to Argon2id.
/// </summary>
public static class YcSrp
{
    /// <summary>Top-level tag of the server-stored verifier record.</summary>
    public const string Protocol = "garvora-srp6a/v1";

    /// <summary>Fixed PAD width — the 2048-bit field width in bytes (RFC 5054).</summary>
    public const int PadLength = 384;

    private const int KeyLength = 32;
    private const int EphemeralBytes = 32;
    private const int SaltBytes = 16;

    private const string NHex =
        "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74" +
        "020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F1437" +
        "4FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
        "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF05" +
        "98DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB" +
        "9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
        "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF695581718" +
        "3995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33" +
        "A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7" +
        "ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864" +
        "D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E2" +
        "08E24FA074E5AB3143DB5BFCE0FD108E4B82D120A93AD2CAFFFFFFFFFFFFFFFF";

    /// <summary>RFC 5054 / RFC 3526 2048-bit safe prime.</summary>
    public static readonly BigInteger N = FromHex(NHex);

    /// <summary>Generator, RFC 5054.</summary>
    public static readonly BigInteger G = new(5);

    /// <summary>k = H(PAD(N) || PAD(g)), RFC 5054 SRP-6a.</summary>
    public static readonly BigInteger K = FromBytes(
        H(Pad(N), Pad(G)));

    /// <summary>Argon2id cost parameters. Recorded in the stored record and fields.</summary>
    public sealed record Kdf(int M, int T, int P)
    {
        /// <summary>
        /// Default costs must stay inside the bounds Parse enforces: m 19456–262144, t 1–10, p 1–8.
        /// </summary>
        public static Kdf Default { get; } = new(65536, 1, 4);

        public JsonObject ToJson() => new()
        {
            ["alg"] = "argon2id",
            ["v"] = 0x13,
            ["m"] = M, ["t"] = T, ["p"] = P, ["len"] = KeyLength,
        };

        public static Kdf Parse(JsonObject o)
        {
            if (o is null) throw Bad("kdf missing");
            var alg = JsonRead.Str(o, "alg");
            if (alg is not null && alg != "argon2id") throw Bad("kdf alg " + alg);
            // A missing version or length falls back to 0x13 and 32, and a missing alg is
            // accepted. A missing m, t or p becomes 0 and fails the bounds check below.
            var v = Int(o, "v") ?? 0x13;
            var len = Int(o, "len") ?? KeyLength;
            if (v != 0x13 || len != KeyLength) throw Bad("kdf version/len");
            var m = Int(o, "m") ?? 0; var t = Int(o, "t") ?? 0; var p = Int(o, "p") ?? 0;
            // Reject costs out of bounds — never run forever on a hostile record.
            if (m < 19 * 1024 || m > 262_144 || t < 1 || t > 10 || p < 1 || p > 8)
                throw Bad("kdf out of bounds");
            return new Kdf(m, t, p);
        }

        private static int? Int(JsonObject o, string key)
        {
            // A wrong type or a non-integer value surfaces as an invalid-response error, not a
            // JSON exception.
            try { var n = o[key]; return n is null ? null : n.GetValue<int>(); }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
            {
                throw Bad("kdf " + key);
            }
        }
    }

    /// <summary>key = Argon2id(masterPassword, masterKeySalt raw bytes, M/T/P).</summary>
    public static byte[] DeriveKey(string password, byte[] salt, Kdf kdf)
    {
        // The byte copy of the password is zeroed in the finally block. The string itself cannot
        // be cleared.
        var pw = Encoding.UTF8.GetBytes(password);
        try
        {
            using var argon = new Argon2id(pw)
            {
                Salt = salt,
                MemorySize = kdf.M,
                Iterations = kdf.T,
                DegreeOfParallelism = kdf.P,
            };
            // The output length must equal the "len" written by ToJson, which Parse also checks.
            return argon.GetBytes(KeyLength);
        }
        finally { CryptographicOperations.ZeroMemory(pw); }
    }

    /// <summary>x = H(salt || key).</summary>
    public static BigInteger X(byte[] salt, byte[] key) => FromBytes(H(salt, key));

    /// <summary>v = g^x.</summary>
    public static BigInteger Verifier(BigInteger x) => BigInteger.ModPow(G, x, N);

    /// <summary>
    /// Build a verifier RECORD from the master password. The password itself is never stored;
    /// the caller must not log or persist what it feeds in here.
    /// </summary>
    public static JsonObject NewVerifierRecord(string password, byte[]? salt = null, Kdf? kdf = null)
    {
        salt ??= RandomNumberGenerator.GetBytes(SaltBytes);  // 16 random bytes; base64 of this is what's stored
        kdf ??= Kdf.Default;
        var key = DeriveKey(password, salt, kdf);
        try
        {
            return new JsonObject
            {
                ["protocol"] = Protocol,
                ["salt"] = Convert.ToBase64String(salt),   // base64 of the raw salt bytes
                ["kdf"] = kdf.ToJson(),
                ["verifier"] = Hex(Pad(Verifier(X(salt, key)))),  // PAD(v) lower-hex
            };
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Client side of the exchange. <paramref name="bHex"/> is SRP_B from the login response,
    /// <paramref name="salt"/> the decoded masterKeySalt. Returns A and M1 plus the M2 the
    /// response must echo.
    /// </summary>
    public static ClientProof Prove(string password, string identity, byte[] salt, Kdf kdf,
        string bHex, BigInteger? aPriv = null)
    {
        var B = ParseHex(bHex) ?? throw Bad("B is not hex");
        // A value wider than 384 bytes cannot be below N, so it is rejected here. An empty or
        // blank string parses to zero bytes and is rejected too.
        if (B.Length == 0 || B.Length > PadLength) throw Bad("B length");
        var Bn = FromBytes(B);
        // With Bn below N, the modulo test only rejects zero. SRP-6a requires B mod N to be
        // nonzero before any secret is derived.
        if (Bn >= N || Bn % N == 0) throw Bad("B out of range");

        BigInteger a = aPriv ?? RandomEphemeral();
        // A is padded to 384 bytes so both the u hash and the hex sent to the server have a fixed
        // width.
        var A = Pad(BigInteger.ModPow(G, a, N));
        // PAD both values before the u hash.
        var paddedB = Pad(Bn);
        var u = FromBytes(H(A, paddedB));
        // If u is zero, x drops out of the exponent a+u*x and the proof no longer depends on the
        // password.
        if (u.IsZero) throw Bad("u = 0");

        var key = DeriveKey(password, salt, kdf);
        BigInteger x;
        // The derived key is wiped even if hashing throws. Only x outlives this block.
        try { x = X(salt, key); }
        finally { CryptographicOperations.ZeroMemory(key); }

        // S = (B - k*g^x)^(a+ux) mod N.
        var s1 = (Bn - K * Verifier(x)) % N;
        // C# % keeps the sign of the dividend, so B - k*v can come out negative. Adding N brings
        // it back into [0, N) before ModPow.
        if (s1.Sign < 0) s1 += N;
        var S = Pad(BigInteger.ModPow(s1, a + u * x, N));
        // M1 = H(PAD(A) || PAD(B) || PAD(S) || H(identity)). The server must hash these parts in
        // exactly this order.
        var M1 = H(A, paddedB, S, H(Encoding.UTF8.GetBytes(identity)));
        // M2 is kept as raw bytes so the server's answer can be compared byte for byte.
        var expectedM2 = H(A, M1, S);
        return new ClientProof(Hex(A), Hex(M1), expectedM2);
    }

    public sealed record ClientProof(string A, string M1, byte[] ExpectedM2)
    {
        /// <summary>
        /// Constant-time check of the server's M2 against the locally expected value.
        /// </summary>
        public bool ServerProofMatches(string? m2Hex)
        {
            if (string.IsNullOrWhiteSpace(m2Hex)) return false;
            byte[] got;
            // Odd-length or non-hex input is treated as a mismatch, not an error.
            try { got = Convert.FromHexString(m2Hex.Trim()); }
            catch (FormatException) { return false; }
            // A length mismatch returns false, so a truncated M2 never matches.
            return CryptographicOperations.FixedTimeEquals(got, ExpectedM2);
        }
    }

    /// <summary>32 random bytes, never zero.</summary>
    private static BigInteger RandomEphemeral()
    {
        var buf = RandomNumberGenerator.GetBytes(EphemeralBytes);
        var v = FromBytes(buf);
        CryptographicOperations.ZeroMemory(buf);
        // A zero exponent would make A equal 1, so zero is mapped to one.
        return v.IsZero ? BigInteger.One : v;
    }

    /// <summary>Big-endian unsigned bytes → BigInteger.</summary>
    public static BigInteger FromBytes(ReadOnlySpan<byte> bytes) =>
        new(bytes, isUnsigned: true, isBigEndian: true);

    /// <summary>
    /// Unlike ParseHex, this throws on bad input, because it is used only for the built-in
    /// constant.
    /// </summary>
    public static BigInteger FromHex(string hex) => FromBytes(ParseHex(hex) ?? throw new FormatException("not hex"));

    /// <summary>
    /// PAD(z): left-pad to exactly PAD=384 bytes; if the value is wider than 384
    /// bytes it is emitted as-is rather than truncated.
    /// </summary>
    public static byte[] Pad(BigInteger z)
    {
        var b = z.IsZero ? Array.Empty<byte>() : z.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (b.Length >= PadLength) return b;
        var padded = new byte[PadLength];
        b.CopyTo(padded, PadLength - b.Length);
        return padded;
    }

    public static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);

    /// <summary>Lenient hex → bytes; trims and pads odd strings. Null when not hex.</summary>
    public static byte[]? ParseHex(string? hex)
    {
        var h = (hex ?? "").Trim();
        // Odd-length input is left-padded with a zero digit, so "abc" parses as 0x0abc.
        if (h.Length % 2 == 1) h = "0" + h;
        try { return Convert.FromHexString(h); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Decode a base64 salt. Trims whitespace and is lenient about missing padding.
    /// </summary>
    public static byte[] DecodeSalt(string b64)
    {
        var s = (b64 ?? "").Trim().TrimEnd('=');
        if (s.Length == 0) throw Bad("salt missing");
        // The padding is recomputed from the trimmed length, e.g. 22 characters get two '='. A
        // length of 1 mod 4 still fails as not base64.
        s += new string('=', (4 - s.Length % 4) % 4);
        try { return Convert.FromBase64String(s); }
        catch (FormatException) { throw Bad("salt is not base64"); }
    }

    private static byte[] H(params byte[][] parts)
    {
        // Parts are appended with no separators or length prefixes. The fixed 384-byte padding
        // keeps the boundaries between values unambiguous.
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var p in parts) h.AppendData(p);
        return h.GetHashAndReset();
    }

    private static YcAuthException Bad(string what) =>
        new("invalid_response", "srp: " + what, 0);
}
