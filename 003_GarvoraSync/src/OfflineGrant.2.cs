using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// The desktop (EdDSA) side of the cloud offline grant. Verifies a cloud-signed JWT against
/// the platform public key set (offline), yields its claims, and renders the offline decision.
/// Signing is the cloud's; the desktop only VERIFIES: a forged grant has no private key on
/// any client.
public static class OfflineGrant
{
    public const string Alg = "EdDSA";
    public const string Typ = "garvora-offline-grant+jwt";

    /// The hallpass.pass.v1 `iss` literals. Only these platform issuers are accepted - an
    /// unknown `iss` is rejected OUTRIGHT (fail-closed).
    public const string IssuerAws = "garvora:aws";
    public const string IssuerYc = "garvora:yc";
    public const string IssuerTest = "garvora:test";

    public const string Wildcard = "*";
    /// Dangerous-read freshness bar: within it, the frozen IAT proves the owner did NOT cut
    /// the network; OLDER is refused as `stale_grant`.
    public const long DefaultFreshSeconds = 900;
    public const long ClockSkewSeconds = 120;

    /// Maps a platform signing `kid` (`<platform>-<region>-v<N>`) to the `iss` it speaks for;
    /// an unrecognised kid maps to the EMPTY issuer, which the issuer gate rejects.
    public static string KidIssuer(string kid) => kid switch
    {
        _ when kid.StartsWith("aws-", StringComparison.Ordinal) => IssuerAws,
        _ when kid.StartsWith("yc-", StringComparison.Ordinal) => IssuerYc,
        _ when kid.StartsWith("test-", StringComparison.Ordinal) => IssuerTest,
        _ => "",
    };

    /// PUBLIC `OKP` (Ed25519) keys from a JWKS: `kid` -> raw 32-byte point (`x`).
    public static IReadOnlyDictionary<string, byte[]> KeySet(string? jwks)
    {
        // Ordinal comparison makes kid lookup case-sensitive and culture-independent.
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        if (ParseObject(jwks) is not { } o || o["keys"] is not JsonArray arr) return keys;
        foreach (var node in arr)
        {
            if (node is not JsonObject k) continue;
            if (JsonText.Str(k, "kty") != "OKP" || JsonText.Str(k, "crv") != "Ed25519") continue;
            var kid = JsonText.Str(k, "kid") ?? "";
            if (kid.Length == 0) continue;
            var x = DecodeBase64Url(JsonText.Str(k, "x") ?? "");
            // Keys whose x does not decode to exactly 32 bytes are skipped; a repeated kid keeps
            // the last entry.
            if (x is { Length: 32 }) keys[kid] = x;
        }
        return keys;
    }

    /// Verifies a signed grant OFFLINE: EdDSA over `<h>.<c>`, the declared kid resolving to a
    /// platform issuer, THEN the issuer gate, THEN the optional owner/sub/installation/time
    /// gates. Any failure is a closed `Rejected`.
    public static VerifyResult Verify(string token, IReadOnlyDictionary<string, byte[]> keys, Expect expect)
    {
        var parts = token.Split('.');
        // Size and shape are checked before any decoding so oversized input is turned away
        // cheaply.
        if (Encoding.UTF8.GetByteCount(token) > MaxTokenBytes || parts.Length != 3)
            return new VerifyResult.Rejected("malformed");
        if (SegmentObject(parts[0]) is not { } header || SegmentObject(parts[1]) is not { } payload)
            return new VerifyResult.Rejected("malformed");

        Claims c;
        // Claims are parsed before the signature check, so a malformed payload is rejected as
        // "malformed" rather than "bad_signature".
        try { c = Claims.From(payload); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or FormatException)
        { return new VerifyResult.Rejected("malformed"); }

        if (JsonText.Str(header, "alg") != Alg || JsonText.Str(header, "typ") != Typ)
            return new VerifyResult.Rejected("bad_alg");
        var kid = JsonText.Str(header, "kid") ?? "";
        // Both a known key and a kid prefix that maps to a platform issuer are required, so a JWKS
        // key under any other kid is unusable.
        if (!keys.TryGetValue(kid, out var pub) || KidIssuer(kid).Length == 0)
            return new VerifyResult.Rejected("unknown_kid");
        var sig = DecodeBase64Url(parts[2]);
        if (sig is not { Length: 64 }) return new VerifyResult.Rejected("bad_signature");
        // The signature covers the exact encoded header and payload text as received, not a
        // re-serialised form.
        var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!Ed25519.Verify(pub, signingInput, sig))
            return new VerifyResult.Rejected("bad_signature");

        // The issuer must be the one the kid speaks for (and the expected one, if given).
        // Issuer gate FIRST, before the owner gate.
        if (c.Iss != KidIssuer(kid) || (expect.Iss is { } wantIss && c.Iss != wantIss))
            return new VerifyResult.Rejected("wrong_issuer");

        if (expect.OwnerId is { } wantOwner && c.OwnerId != wantOwner)
            return new VerifyResult.Rejected("wrong_owner");
        if (expect.Sub is { } wantSub && c.Sub != wantSub)
            return new VerifyResult.Rejected("wrong_sub");
        // An empty installationId in the grant skips this check, so such a grant is accepted on
        // any installation.
        if (expect.InstallationId is { } wantInst && c.InstallationId.Length > 0 && c.InstallationId != wantInst)
            return new VerifyResult.Rejected("wrong_installation");
        if (expect.Now is { } now)
        {
            // Iat may run up to ClockSkewSeconds ahead of local time; exp gets no allowance, so
            // now == exp is already expired.
            if (c.Iat > now + ClockSkewSeconds) return new VerifyResult.Rejected("not_yet_valid");
            if (now >= c.Exp) return new VerifyResult.Rejected("expired");
        }
        return new VerifyResult.Valid(c);
    }

    /// Size cap on a grant token, in UTF-8 bytes.
    internal const int MaxTokenBytes = 8192;

    /// Decides the offline outcome for a request. The `Pos` limits are NOT a gate here.
    /// `elapsed < 0` = unknown, `freshSeconds` = 0 = default.
    public static Decision Decide(Claims c, Need need, long now, long elapsed = -1, long freshSeconds = DefaultFreshSeconds)
    {
        // Zero or a negative freshSeconds falls back to the 900 s default rather than disabling
        // the freshness check.
        var fresh = freshSeconds > 0 ? freshSeconds : DefaultFreshSeconds;
        // Expiry is rechecked here because Verify only checks time when Expect.Now is given.
        if (now >= c.Exp) return new Decision(false, "expired");
        // A null or empty section list skips the section and write checks entirely.
        if (need.Sections is { Count: > 0 } sections)
        {
            // The most permissive level across the requested sections wins: any "w" gives write,
            // otherwise any "r" gives read; other values such as "x" count as no access.
            var level = "";
            foreach (var id in sections)
                switch (c.SectionLevel(id))
                {
                    case "w": level = "w"; break;
                    case "r" when level.Length == 0: level = "r"; break;
                }
            if (level.Length == 0) return new Decision(false, "no_section");
            if (need.Write && level != "w") return new Decision(false, "read_only");
        }
        if (!string.IsNullOrEmpty(need.LocationId) && !c.CoversLocation(need.LocationId))
            return new Decision(false, "out_of_scope");
        if (need.Dangerous)
        {
            // The token age is taken as the larger of wall-clock age and the caller's elapsed
            // time, so a clock set back cannot make an old grant look fresh. Example: now - iat =
            // 100 but elapsed = 1000 with fresh 900 gives stale_grant.
            var actual = now - c.Iat;
            if (elapsed > actual) actual = elapsed;
            // A negative age beyond the skew means iat lies more than 120 s in the future, which
            // is also refused.
            if (actual > fresh || actual < -ClockSkewSeconds) return new Decision(false, "stale_grant");
        }
        return new Decision(true, "ok");
    }

    // ----- number decoding -----------------------------------------------------

    /// A claim as a 64-bit integer: `null` unless an INTEGER JSON number (`1.5` / `"5"` /
    /// `true` reject).
    internal static long? IntegerOf(JsonNode? n)
    {
        // Only JSON numbers reach the parse; "1.5" or "1e3" fail long.TryParse and yield null,
        // letting the caller fall back to NumberOf.
        if (n is not JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.Number) return null;
        return long.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : null;
    }

    /// A claim as a DOUBLE: a finite JSON number of any form; `null` for a string / boolean / non-JSON.
    internal static double? NumberOf(JsonNode? n)
    {
        if (n is not JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.Number) return null;
        // Non-finite results, e.g. 1e400 overflowing to infinity, are rejected.
        return double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var x) && double.IsFinite(x) ? x : null;
    }

    private static JsonObject? SegmentObject(string segment)
    {
        var bytes = DecodeBase64Url(segment);
        return bytes is null ? null : ParseObject(bytes);
    }

    private static JsonObject? ParseObject(string? text) =>
        text is null ? null : ParseObject(Encoding.UTF8.GetBytes(text));

    private static JsonObject? ParseObject(byte[] utf8)
    {
        try
        {
            return JsonNode.Parse(utf8) switch
            {
                JsonObject o => o.Count >= 0 ? o : null,   // force full member walk
                _ => null,
            };
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException
            or InvalidOperationException)
        { return null; }
    }

    /// Unpadded base64url decode - STRICT (alphabet-exact; `length % 4 == 1` is
    /// malformed; a foreign character fails). Returns the bytes, or null on bad input.
    internal static byte[]? DecodeBase64Url(string s)
    {
        // A length of 4n+1 leaves 6 bits, which can never form a whole byte, so it cannot be valid
        // unpadded base64url.
        if (s.Length % 4 == 1) return null;
        var output = new List<byte>(s.Length * 3 / 4);
        uint buffer = 0;
        var bits = 0;
        foreach (var ch in s)
        {
            uint v;
            if (ch is >= 'A' and <= 'Z') v = (uint)(ch - 'A');
            else if (ch is >= 'a' and <= 'z') v = (uint)(ch - 'a' + 26);
            else if (ch is >= '0' and <= '9') v = (uint)(ch - '0' + 52);
            else if (ch == '-') v = 62;
            else if (ch == '_') v = 63;
            else return null;
            // Each character adds 6 bits; a byte is emitted whenever 8 are buffered, so 4
            // characters give 3 bytes and leftover bits (2 or 4) are dropped. Example: "AQ" gives
            // 12 bits, one byte 0x01, 4 bits discarded.
            buffer = (buffer << 6) | v;
            bits += 6;
            if (bits >= 8)
            {
                bits -= 8;
                output.Add((byte)((buffer >> bits) & 0xff));
            }
        }
        return output.ToArray();
    }

    /// The grant's `pos` claim: the local POS actions the owner may exercise OFFLINE
    /// (fail-closed: absent -> every flag false, rate 0).
    public sealed record PosLimits(
        double MaxDiscountPercent = 0,
        bool CanVoid = false,
        bool CanRefundWithoutReceipt = false,
        bool CanApprove = false,
        bool CanHallAdmin = false);

    /// The verified hallpass.pass.v1 claims. Only the signed `garvora-offline-grant+jwt`
    /// header `typ` is gated.
    public sealed record Claims(
        string Iss,
        string Brand,
        string OwnerId,
        string Sub,
        string RoleId,
        IReadOnlyDictionary<string, string> Sections,
        PosLimits? Pos,
        IReadOnlyList<string> LocationIds,
        string InstallationId,
        string Surface,
        long Iat,
        long Exp,
        string Jti)
    {
        /// The access this grant gives one section: `w`/`r`, an explicit map entry, else the
        /// `*` wildcard, else "" (ABSENT = locked).
        public string SectionLevel(string id) =>
            Sections.TryGetValue(id, out var level) ? level
                : Sections.TryGetValue(Wildcard, out var star) ? star : "";

        /// `true` when the grant's location list covers `id` (the `*` wildcard covers all).
        public bool CoversLocation(string id) => LocationIds.Any(l => l == Wildcard || l == id);

        /// `true` when `next`, for the same owner, sub and issuer, drops a section, lowers a
        /// write to read, or drops a location that `this` covers; `false` for another identity.
        public bool NarrowedBy(Claims next)
        {
            if (next.OwnerId != OwnerId || next.Sub != Sub || next.Iss != Iss) return false;
            foreach (var (id, level) in Sections)
            {
                var nx = next.SectionLevel(id);
                // A section in this grant that next leaves locked, or a write lowered to anything
                // other than "w", counts as narrowing; sections only in next are ignored.
                if (nx.Length == 0 || (level == "w" && nx != "w")) return true;
            }
            // Losing the wildcard is narrowing even when next lists every location by name.
            if (LocationIds.Contains(Wildcard) && !next.LocationIds.Contains(Wildcard)) return true;
            return LocationIds.Any(l => l != Wildcard && !next.CoversLocation(l));
        }

        internal static Claims From(JsonObject o)
        {
            var sections = new Dictionary<string, string>(StringComparer.Ordinal);
            if (o["sections"] is JsonObject secs)
                foreach (var (k, v) in secs)
                    sections[k] = v is JsonValue s && s.GetValueKind() == System.Text.Json.JsonValueKind.String ? s.GetValue<string>() : "";
            var locs = new List<string>();
            if (o["locationIds"] is JsonArray larr)
                foreach (var l in larr)
                    if (l is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                        locs.Add(v.GetValue<string>());
            PosLimits? pos = null;
            if (o["pos"] is JsonObject p)
                pos = new PosLimits(
                    MaxDiscountPercent: Num(p["maxDiscountPercent"]),
                    CanVoid: Bool(p["canVoid"]),
                    CanRefundWithoutReceipt: Bool(p["canRefundWithoutReceipt"]),
                    CanApprove: Bool(p["canApprove"]),
                    CanHallAdmin: Bool(p["canHallAdmin"]));
            return new Claims(
                Iss: S(o, "iss"),
                Brand: S(o, "brand"),
                OwnerId: S(o, "ownerId"),
                Sub: S(o, "sub"),
                RoleId: S(o, "roleId"),
                Sections: sections,
                Pos: pos,
                LocationIds: locs,
                InstallationId: S(o, "installationId"),
                Surface: S(o, "surface"),
                Iat: IntegerOf(o["iat"]) ?? (long)Num(o["iat"]),   // raw seconds; lenient-else-zero
                Exp: IntegerOf(o["exp"]) ?? (long)Num(o["exp"]),
                Jti: S(o, "jti"));
        }

        private static string S(JsonObject o, string key) => JsonText.Str(o, key) ?? "";

        private static double Num(JsonNode? n) => NumberOf(n) ?? 0;
        private static bool Bool(JsonNode? n) =>
            n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;
    }

    /// What the desktop expects OF a grant. A null = no constraint; leaving `Iss` null skips
    /// that gate.
    public sealed record Expect(
        string? Iss = null,
        string? OwnerId = null,
        string? Sub = null,
        string? InstallationId = null,
        long? Now = null);

    /// The outcome of verifying a signed grant OFFLINE.
    public abstract record VerifyResult
    {
        /// <summary>
        /// The private constructor limits subclasses to Valid and Rejected.
        /// </summary>
        private VerifyResult() { }
        /// A well-formed, signature-valid AND in-scope grant.
        public sealed record Valid(Claims Claims) : VerifyResult;
        /// The token does not authorize this request; `Code` names the failed gate.
        public sealed record Rejected(string Code) : VerifyResult;
    }

    /// The operation being asked about - WHAT OWNER WORK, not WHERE.
    public sealed record Need(
        IReadOnlyList<string>? Sections = null,
        bool Write = false,
        string? LocationId = null,
        bool Dangerous = false);

    /// The decision for a request against a verified grant; `Code` names the outcome.
    public sealed record Decision(bool Allowed, string Code);
}
