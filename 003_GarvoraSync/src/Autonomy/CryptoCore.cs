/*
 * Holds the P-256 and Ed25519 key and signature primitives that the document verifiers use. EcJwk
 * holds a P-256 public key as base64url coordinates and can produce its thumbprint and canonical
 * bytes. EcKeys.ParseJwk reads a four-member JWK map and PublicKey checks that the point lies on
 * the curve before building ECParameters. VerifyEs256 checks that r and s are in range before
 * calling the platform ECDsa, and VerifyEd25519 checks lengths before verifying.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace Garvora.Sync.Autonomy;

public sealed record EcJwk(string Kty, string Crv, string X, string Y)
{
    public Dictionary<string, object?> ToMap()
    {
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["crv"] = Crv,
            ["kty"] = Kty,
            ["x"] = X,
            ["y"] = Y
        };
    }

    /// <summary>
    /// Hashes a JSON text whose members are in fixed lexicographic order (crv, kty, x, y) with no
    /// whitespace, so equal keys always give the same thumbprint string.
    /// </summary>
    public string Thumbprint()
    {
        return B64u.Sha256(
            $"{{\"crv\":\"{Crv}\",\"kty\":\"{Kty}\",\"x\":\"{X}\",\"y\":\"{Y}\"}}");
    }

    public byte[] Jcs()
    {
        return Garvora.Sync.Autonomy.Jcs.Canonical(ToMap());
    }

    public static EcJwk Of(ECPoint q)
    {
        return new EcJwk(
            "EC",
            "P-256",
            B64u.Encode(Fixed32(q.X!)),
            B64u.Encode(Fixed32(q.Y!)));
    }

    /// <summary>
    /// Left-pads a shorter coordinate with zero bytes, so a 31-byte X gets one leading 0x00; a
    /// coordinate longer than 32 bytes throws ArgumentException.
    /// </summary>
    private static byte[] Fixed32(byte[] b)
    {
        if (b.Length >= 32)
        {
            return b.Length == 32
                ? b
                : throw new ArgumentException("not a P-256 coordinate");
        }

        byte[] padded = new byte[32 - b.Length];
        return [.. padded, .. b];
    }
}

public static class EcKeys
{
    private static readonly BigInteger P = Hex(
        "ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");

    public static readonly BigInteger N = Hex(
        "ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");

    private static readonly BigInteger A = P - 3;

    private static readonly BigInteger Bc = Hex(
        "5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");

    private static BigInteger Hex(string h)
    {
        // The "0" prefix keeps a leading hex digit of 8 or higher from being parsed as a negative
        // two's-complement value.
        return BigInteger.Parse("0" + h, System.Globalization.NumberStyles.HexNumber);
    }

    public static (EcJwk J, ECParameters Pub) ParseJwk(object? v)
    {
        // Four entries with distinct dictionary keys, each of which must be kty, crv, x or y,
        // means all four members appear exactly once.
        if (v is not IReadOnlyDictionary<string, object?> m || m.Count != 4)
        {
            throw AutonomyException.Of("bad_key");
        }

        string kty = "", crv = "", x = "", y = "";
        foreach ((string k, object? raw) in m)
        {
            if (raw is not string s)
            {
                throw AutonomyException.Of("bad_key");
            }
            switch (k)
            {
                case "kty":
                    kty = s;
                    break;
                case "crv":
                    crv = s;
                    break;
                case "x":
                    x = s;
                    break;
                case "y":
                    y = s;
                    break;
                default:
                    throw AutonomyException.Of("bad_key");
            }
        }
        EcJwk j = new(kty, crv, x, y);
        return (j, PublicKey(j));
    }

    public static ECParameters PublicKey(EcJwk j)
    {
        if (j.Kty != "EC" || j.Crv != "P-256")
        {
            throw AutonomyException.Of("bad_key");
        }
        byte[]? xb = B64u.TryDecode(j.X), yb = B64u.TryDecode(j.Y);
        if (xb is null || xb.Length != 32 || yb is null || yb.Length != 32)
        {
            throw AutonomyException.Of("bad_key");
        }
        BigInteger x = new(xb, isUnsigned: true, isBigEndian: true);
        BigInteger y = new(yb, isUnsigned: true, isBigEndian: true);
        // Coordinates must be below P before the curve equation is tested modulo P.
        if (x >= P || y >= P)
        {
            throw AutonomyException.Of("bad_key");
        }
        BigInteger lhs = BigInteger.ModPow(y, 2, P);
        // Evaluates x^3 + A·x + Bc and reduces it into [0, P) so it can be compared with y^2 mod
        // P.
        BigInteger rhs = ((BigInteger.ModPow(x, 3, P) + A * x + Bc) % P + P) % P;
        if (lhs != rhs)
        {
            throw AutonomyException.Of("bad_key");
        }
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = xb, Y = yb }
        };
    }

    public static bool VerifyEs256(ECParameters pub, ReadOnlySpan<byte> msg, ReadOnlySpan<byte> sig)
    {
        // Each 32-byte half, r and then s, must lie in 1..N-1; a malformed signature returns false
        // without reaching the library.
        if (sig.Length != 64 || !RangeOk(sig[..32]) || !RangeOk(sig[32..]))
        {
            return false;
        }
        try
        {
            using ECDsa ecdsa = ECDsa.Create(pub);
            return ecdsa.VerifyData(msg, sig, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // A key that the platform rejects returns false instead of throwing.
            return false;
        }
    }

    private static bool RangeOk(ReadOnlySpan<byte> half)
    {
        BigInteger v = new(half, isUnsigned: true, isBigEndian: true);
        return v.Sign > 0 && v < N;
    }

    /// <summary>
    /// Ed25519 (RFC 8032) verify for the issuer-signed (Cloud) family.
    /// </summary>
    public static bool VerifyEd25519(byte[] pub, ReadOnlySpan<byte> msg, ReadOnlySpan<byte> sig)
    {
        return pub.Length == 32 && sig.Length == 64 && Ed25519.Verify(pub, msg, sig);
    }

    internal static byte[] Utf8(string s)
    {
        return System.Text.Encoding.UTF8.GetBytes(s);
    }
}
