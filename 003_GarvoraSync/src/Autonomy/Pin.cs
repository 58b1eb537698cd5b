/*
 * Turns a signed cloud token into a PinPackage and checks a typed four-digit PIN against it.
 * VerifyPackage hands the token's payload to FromDoc, which refuses any document whose fields, KDF
 * parameters, salt or verifier fall outside fixed bounds. Check then re-derives the PBKDF2 value
 * from the package's own salt and iteration count and compares it with the stored verifier.
 */
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Sync.Autonomy;

/// <summary>位置 PIN 套件(pos-pin-v2)</summary>
public sealed record PinPackage(
    Person Person,
    long Generation,
    long PinVersion,
    int Iterations,
    byte[] Salt,
    byte[] Verifier
);

/// <summary>POS PIN：4 位數字，PBKDF2 verifier</summary>
public static class Pin
{
    public const string KdfPbkdf2 = "PBKDF2-HMAC-SHA256";

    /// <summary>KDF 迭代上限</summary>
    public const long MaxPinKdf = 10_000_000L;

    // 保守常數：帶驗簽內施行 KDF 的放大風險
    internal static PinPackage FromDoc(IReadOnlyDictionary<string, object?> p, DocContext ctx)
    {
        Schema.Check(p, Schema.Of(new[]
        {
            ("v", FieldKind.Int), ("iss", FieldKind.Str), ("aud", FieldKind.Str),
            ("brand", FieldKind.Str), ("ownerId", FieldKind.Str),
            ("person", FieldKind.Obj),
            ("generation", FieldKind.Int), ("pinVersion", FieldKind.Int),
            ("kdf", FieldKind.Obj), ("verifier", FieldKind.Str),
            ("iat", FieldKind.Int), ("jti", FieldKind.Str),
        }));
        CashierDocs.BindScope(p, ctx, false);
        var person = CashierDocs.ParsePerson(p["person"]);
        // A missing or unparsable person, or a generation or PIN version below 1, is reported as
        // bad_claims before the nested kdf object is read.
        if (person is null
            || JsonFields.Num(p, "generation") < 1
            || JsonFields.Num(p, "pinVersion") < 1)
            throw AutonomyException.Of("bad_claims");
        var kdf = JsonFields.Obj(p, "kdf");
        Schema.Check(kdf, Schema.Of(new[]
        {
            ("alg", FieldKind.Str), ("iterations", FieldKind.Int),
            ("dkLen", FieldKind.Int), ("salt", FieldKind.Str)
        }));
        // Only PBKDF2-HMAC-SHA256 with a 32-byte output is accepted, which matches what Verifier
        // derives. The upper iteration bound limits the work a single document can force, and it
        // keeps the later cast to int in range, since 10,000,000 fits easily.
        if (JsonFields.Str(kdf, "alg") != KdfPbkdf2
            || JsonFields.Num(kdf, "dkLen") != 32
            || JsonFields.Num(kdf, "iterations") > MaxPinKdf)
            throw AutonomyException.Of("kdf_unsupported");
        // Counts that are too low get their own error code, so callers can tell weak parameters
        // apart from unsupported ones.
        if (JsonFields.Num(kdf, "iterations") < 100_000)
            throw AutonomyException.Of("kdf_params_weak");
        // 嚴格 base64url；先一次驗好，防於 KDF 內才拋
        var salt = B64u.TryDecode(JsonFields.Str(kdf, "salt")) ?? throw AutonomyException.Of("bad_claims");
        byte[] verifier;
        if (salt.Length is < 16 or > 64)
            throw AutonomyException.Of("bad_claims");
        verifier = B64u.TryDecode(JsonFields.Str(p, "verifier")) ?? throw AutonomyException.Of("bad_claims");
        // A verifier of any other length could never equal the 32 bytes that Verifier returns, so
        // it is refused here.
        if (verifier.Length != 32)
            throw AutonomyException.Of("bad_claims");
        return new PinPackage(person,
            JsonFields.Num(p, "generation"),
            JsonFields.Num(p, "pinVersion"),
            (int)JsonFields.Num(kdf, "iterations"), salt, verifier);
    }

    public static PinPackage VerifyPackage(string tok, TrustSet trust, DocContext ctx) =>
        FromDoc(AutonomyDocs.CloudPrefix(tok, "garvora-pos-pin-v2+jwt", trust, ctx).Payload, ctx);

    /// <summary>PBKDF2-HMAC-SHA256, 32 bytes</summary>
    public static byte[] Verifier(string pin, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, iterations,
            HashAlgorithmName.SHA256, 32);

    /// <summary>4 位數字</summary>
    public static bool IsFormat(string? pin) =>
        pin is { Length: 4 } && pin.All(c => c is >= '0' and <= '9');

    public static void Check(PinPackage pkg, string pin)
    {
        // The format check runs before the costly PBKDF2 derivation, so a malformed entry fails
        // fast with pin_format instead of pin_mismatch.
        if (!IsFormat(pin)) throw AutonomyException.Of("pin_format");
        var v = Verifier(pin, pkg.Salt, pkg.Iterations);
        // FixedTimeEquals compares without stopping at the first differing byte, so response
        // timing does not reveal how close a guess came.
        if (!CryptographicOperations.FixedTimeEquals(v, pkg.Verifier))
            throw AutonomyException.Of("pin_mismatch");
    }
}
