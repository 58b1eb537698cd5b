/*
 * Verifies and applies offline grants: compact JWS tokens signed with Ed25519 whose payload
 * carries sections, locations, POS limits and personal-data codes. KeySet turns a JWKS document
 * into a kid-to-public-key map. Verify checks a token against that map and the caller's Expect
 * values and yields Claims. Decide then judges a concrete Need against those Claims at a given
 * time. ResolvePii, PlanWaiterIssue and EvaluateWaiterAdmit are separate policy helpers over plain
 * values that share only the constants declared here, and malformed tokens are reported as
 * rejection codes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>ADR-015 — офлайн-Grant (JWS EdDSA).</summary>
public static class OfflineGrant
{
    public const string Alg = "EdDSA";
    public const string Typ = "garvora-offline-grant+jwt";
    public const string IssuerAws = "garvora:aws";
    public const string IssuerYc = "garvora:yc";
    public const string IssuerTest = "garvora:test";
    public const string Wildcard = "*";
    /// <summary>Окно свежести grant’а для опасных действий.</summary>
    public const long DefaultFreshSeconds = 900; // 15 min
    /// <summary>
    /// Tolerance in seconds for an iat that lies in the future; Verify applies it only to iat,
    /// never to exp, and Decide uses it as the lower bound on grant age for dangerous actions.
    /// </summary>
    public const long ClockSkewSeconds = 120;
    public const long DefaultTtlSeconds = 14 * 3600; // 14 h
    /// <summary>D8: waiter-grant при включённой сети точки — 7 суток.</summary>
    public const long WaiterGrantTtlSeconds = 7 * 86400;
    /// <summary>ADR-053 (H): grant ресторанного сервисного бриджа — 7 суток.</summary>
    public const long ServiceGrantTtlSeconds = 7 * 86400;
    /// <summary>ADR-053 (H): потолок числа LAN-календарных дней в waiter-grant.</summary>
    public const int LanMaxDays = 8;
    public const string SurfaceWaiter = "waiter";
    public const string SurfaceKds = "kds";
    /// <summary>ADR-031: pii-grant-коды — единственный допуск в локальную PII-БД.</summary>
    public const string PiiOrders = "orders";
    public const string PiiReservations = "reservations";
    /// <summary>
    /// Upper bound on the UTF-8 byte length of a whole token, checked in Verify before any segment
    /// is decoded.
    /// </summary>
    internal const int MaxTokenBytes = 8192;

    /// <summary>Issuer по префиксу kid’а; неизвестный префикс → «».</summary>
    public static string KidIssuer(string kid) =>
        kid.StartsWith("aws-", StringComparison.Ordinal) ? IssuerAws
        : kid.StartsWith("yc-", StringComparison.Ordinal) ? IssuerYc
        : kid.StartsWith("test-", StringComparison.Ordinal) ? IssuerTest
        : "";

    /// <summary>cores-jwks@1: kid → публичный ключ 32 байта. Нечитаемый ключ
    /// пропускается; документ без keys[] → пустой набор.</summary>
    public static IReadOnlyDictionary<string, byte[]> KeySet(string jwks)
    {
        // The comparer is ordinal, so kids that differ only in case are separate keys.
        var set = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var root = ParseObject(jwks);
        var keys = root?["keys"] as JsonArray;
        if (keys is null) return set;
        // Entries that are not OKP/Ed25519, have no kid, or whose x does not decode to exactly 32
        // bytes are skipped; a repeated kid keeps the last valid entry.
        foreach (var node in keys)
        {
            if (node is not JsonObject k) continue;
            if (JsonText.Str(k, "kty") != "OKP" || JsonText.Str(k, "crv") != "Ed25519") continue;
            var kid = JsonText.Str(k, "kid") ?? "";
            if (kid.Length == 0) continue;
            var pub = DecodeBase64Url(JsonText.Str(k, "x") ?? "");
            if (pub is { Length: 32 }) set[kid] = pub;
        }
        return set;
    }

    /// <summary>Полный офлайн-вердикт: разбор → подпись (ключ по kid, issuer из kid) →
    /// issuer-пин → время (expect.Now == null пропускает проверку времени).</summary>
    public static VerifyResult Verify(string token, IReadOnlyDictionary<string, byte[]> keys, Expect expect)
    {
        // Exactly three dot-separated segments are required, so a token with a trailing dot (four
        // parts) fails here.
        var parts = token.Split('.');
        if (Encoding.UTF8.GetByteCount(token) > MaxTokenBytes || parts.Length != 3)
            return new VerifyResult.Rejected("malformed");
        var header = SegmentObject(parts[0]);
        var payload = SegmentObject(parts[1]);
        if (header is null || payload is null) return new VerifyResult.Rejected("malformed");
        Claims c;
        // The payload is parsed before the header is checked, so a bad payload reports malformed
        // even when alg or kid would also be wrong.
        try { c = Claims.From(payload); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or FormatException)
        { return new VerifyResult.Rejected("malformed"); }
        if (JsonText.Str(header, "alg") != Alg || JsonText.Str(header, "typ") != Typ)
            return new VerifyResult.Rejected("bad_alg");
        var kid = JsonText.Str(header, "kid") ?? "";
        // A kid must be in the key set and also carry a known prefix; a key stored under a kid
        // with any other prefix can never verify a token.
        if (!keys.TryGetValue(kid, out var pub) || KidIssuer(kid).Length == 0)
            return new VerifyResult.Rejected("unknown_kid");
        var sig = DecodeBase64Url(parts[2]);
        if (sig is not { Length: 64 })
            return new VerifyResult.Rejected("bad_signature");
        // The signing input is the two segments exactly as received, joined by a dot, not a
        // re-serialization of the parsed JSON, so any change to either segment breaks the
        // signature.
        var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!Ed25519.Verify(pub, signed, sig))
            return new VerifyResult.Rejected("bad_signature");
        // The payload issuer is pinned to the one implied by the kid prefix, so an "aws-" key
        // cannot vouch for a "garvora:yc" grant; this runs only after the signature has passed.
        if (c.Iss != KidIssuer(kid)) return new VerifyResult.Rejected("wrong_issuer");
        if (expect.Iss is not null && c.Iss != expect.Iss) return new VerifyResult.Rejected("wrong_issuer");
        if (expect.OwnerId is not null && c.OwnerId != expect.OwnerId) return new VerifyResult.Rejected("wrong_owner");
        if (expect.Sub is not null && c.Sub != expect.Sub) return new VerifyResult.Rejected("wrong_sub");
        // A mismatch rejects only when the grant names an installation; a grant with an empty
        // installationId passes for any expected value.
        if (expect.InstallationId is not null && c.InstallationId.Length > 0 && c.InstallationId != expect.InstallationId)
            return new VerifyResult.Rejected("wrong_installation");
        // Example: with now = 1000, iat = 1100 passes (100 ≤ 120), iat = 1130 is not_yet_valid,
        // and exp = 1000 is already expired because exp is exclusive.
        if (expect.Now is { } now)
        {
            if (c.Iat > now + ClockSkewSeconds) return new VerifyResult.Rejected("not_yet_valid");
            if (now >= c.Exp) return new VerifyResult.Rejected("expired");
        }
        return new VerifyResult.Valid(c);
    }

    /// <summary>Локальное решение в порядке:
    /// expired → секция → локация → свежесть grant’а для опасных действий.</summary>
    public static Decision Decide(Claims c, Need need, long now, long elapsed = -1, long freshSeconds = DefaultFreshSeconds)
    {
        // A zero or negative freshSeconds falls back to the 900-second default.
        var fresh = freshSeconds > 0 ? freshSeconds : DefaultFreshSeconds;
        if (now >= c.Exp) return new Decision(false, "expired");
        // The strongest level among the listed sections counts: for [a, b] with a:"r" and b:"w"
        // the rank is "w", so one writable section is enough for a write; any level other than "r"
        // or "w" counts as no access.
        if (need.Sections is { Count: > 0 })
        {
            var bestRank = "";
            foreach (var s in need.Sections)
            {
                switch (c.SectionLevel(s))
                {
                    case "w": bestRank = "w"; break;
                    case "r": if (bestRank.Length == 0) bestRank = "r"; break;
                }
            }
            if (bestRank.Length == 0) return new Decision(false, "no_section");
            if (need.Write && bestRank != "w") return new Decision(false, "read_only");
        }
        if (!string.IsNullOrEmpty(need.LocationId) && !c.CoversLocation(need.LocationId))
            return new Decision(false, "out_of_scope");
        // Grant age is the larger of now − iat and the caller's elapsed, so elapsed can only make
        // a grant older and the default -1 never does. Example with fresh = 900: iat 1000, now
        // 1500, elapsed 1200 gives 1200, so stale_grant; an iat more than 120 s ahead of now is
        // also stale.
        if (need.Dangerous)
        {
            var e = now - c.Iat;
            if (elapsed > e) e = elapsed;
            if (e > fresh || e < -ClockSkewSeconds) return new Decision(false, "stale_grant");
        }
        return new Decision(true, "ok");
    }

    /// <summary>ADR-031 п.5: фактический допуск локальной БД по кодам grant’а;
    /// service / KDS → пусто, владелец → всё.
    /// ADR-048 §5: clinic-doctor получает reservations только при «w».</summary>
    public static IReadOnlyList<string> ResolvePii(bool owner, bool isService, string? surface,
        IReadOnlyDictionary<string, string> grants, bool clinicDoctorOnly = false)
    {
        // Service grants and KDS surfaces (compared case-insensitively) get no personal-data
        // access at all, even for an owner.
        if (isService || string.Equals(surface, SurfaceKds, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<string>();
        var pii = new List<string>(2);
        // Orders access comes from a non-empty "orders" code or, equally, a non-empty "pos" code;
        // an owner gets it regardless of the map.
        if (owner || (grants is not null && ((grants.TryGetValue(PiiOrders, out var o) && o.Length > 0)
                                             || (grants.TryGetValue("pos", out var p) && p.Length > 0))))
            pii.Add(PiiOrders);
        // Because && binds tighter than ||, an owner always gets reservations; otherwise a
        // non-empty "reserve" code is needed, and with clinicDoctorOnly only "w" qualifies, so "r"
        // yields nothing.
        if (owner || (grants is not null && grants.TryGetValue("reserve", out var r) && r.Length > 0)
                  && !(clinicDoctorOnly && r != "w"))
            pii.Add(PiiReservations);
        return pii;
    }

    /// <summary>Срок grant’а не дальше iat + 7 суток.</summary>
    public static long EffectiveExp(long iatSec, long expSec) => Math.Min(expSec, iatSec + WaiterGrantTtlSeconds);

    /// <summary>Политика издания grant’а: бридж — 7 суток; waiter на конкретной локации
    /// при включённой сети точки — 7 суток и LAN-календарные дни (Y-m-d, не больше
    /// LanMaxDays); иначе DefaultTtlSeconds.</summary>
    public static WaiterIssuePlan PlanWaiterIssue(string? surface, string? locationId, bool? pointNetworkEnabled, long iatMs)
    {
        // A concrete location is a non-empty id other than "*".
        var grabOne = !string.IsNullOrEmpty(locationId) && locationId != Wildcard;
        // A null flag counts as enabled; only an explicit false turns LAN mode off.
        var pointEnabled = pointNetworkEnabled != false;
        var lanMode = grabOne && pointEnabled;
        // The bridge surface gets seven days whatever the location, a waiter gets seven days only
        // in LAN mode, and everything else, including a waiter without a concrete location, gets
        // the 14-hour default.
        var ttl = surface == "bridge" ? ServiceGrantTtlSeconds
            : surface == SurfaceWaiter && lanMode ? WaiterGrantTtlSeconds
            : DefaultTtlSeconds;
        var days = new List<string>();
        // Days are listed for any surface in LAN mode, using that surface's ttl. Example: a waiter
        // grant issued at 12:00 UTC has its horizon seven days later at 12:00, so the issue day
        // and the next seven midnights qualify, giving eight dates; a 14-hour grant issued at
        // 12:00 gives the issue day and the following day.
        if (lanMode)
        {
            var horizon = iatMs + ttl * 1000;
            var d = DateTimeOffset.FromUnixTimeMilliseconds(iatMs).UtcDateTime;
            // Сутки UTC от дня выписки, не дальше горизонта ТТЛ и не больше LanMaxDays.
            for (var t = new DateTimeOffset(d.Year, d.Month, d.Day, 0, 0, 0, TimeSpan.Zero);
                 t.ToUnixTimeMilliseconds() <= horizon && days.Count < LanMaxDays;
                 t = t.AddDays(1))
                days.Add(t.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        // PointNetworkDisabled is true only when a concrete location was given and the flag was
        // explicitly false.
        return new WaiterIssuePlan(ttl, grabOne && !pointEnabled, days);
    }

    /// <summary>Локальная политика приёма waiter-grant’а: отозванный — стереть локальное;
    /// истёкший (с учётом EffectiveExp) — отказ; опасное действие на несвежем grant’е —
    /// допуск без действия.</summary>
    public static WaiterAdmitDecision EvaluateWaiterAdmit(
        long iatSec,
        long expSec,
        long nowSec,
        bool dangerous,
        bool revoked,
        long freshSeconds = DefaultFreshSeconds
    )
    {
        // Revocation is checked before expiry and is the only outcome that requests a local wipe,
        // even for a grant that has already expired.
        if (revoked)
            return new WaiterAdmitDecision(false, false, "revoked", true);
        // Example: iat 0 and exp 1,000,000 give an effective expiry of 604,800, so the grant is
        // refused from that second on.
        if (nowSec >= EffectiveExp(iatSec, expSec))
            return new WaiterAdmitDecision(false, false, "expired", false);
        var fresh = freshSeconds > 0 ? freshSeconds : DefaultFreshSeconds;
        // A stale grant still admits the device to the LAN and only blocks the action; unlike
        // Decide there is no lower bound, so an iat in the future never counts as stale here.
        if (dangerous && nowSec - iatSec > fresh)
            return new WaiterAdmitDecision(true, false, "stale_grant", false);
        return new WaiterAdmitDecision(true, true, "ok", false);
    }

    /// <summary>JSON-целое (System.Int64): дробное/вне диапазона → null.</summary>
    internal static long? IntegerOf(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
        && long.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Float style accepts fractions and exponents; a result that is not finite is refused, so the
    /// caller sees null rather than infinity.
    /// </summary>
    internal static double? NumberOf(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
        && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
        && double.IsFinite(value)
            ? value
            : null;

    /// <summary>
    /// Null if the segment is not valid base64url or does not decode to a JSON object.
    /// </summary>
    private static JsonObject? SegmentObject(string segment)
    {
        var json = DecodeBase64Url(segment);
        return json is null ? null : ParseObject(json);
    }

    /// <summary>
    /// A null document yields null, which KeySet turns into an empty key set.
    /// </summary>
    private static JsonObject? ParseObject(string? text) =>
        text is null ? null : ParseObject(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Parse errors and any JSON value that is not an object, such as an array or a bare number,
    /// give null.
    /// </summary>
    private static JsonObject? ParseObject(byte[] utf8)
    {
        try
        {
            var node = JsonNode.Parse(utf8);
            return node is JsonObject o && o.Count >= 0 ? o : null;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    internal static byte[]? DecodeBase64Url(string s)
    {
        // A length of 1 modulo 4 cannot encode whole bytes and is refused; '=' padding and any
        // character outside the URL-safe alphabet also return null.
        if (s.Length % 4 == 1) return null;
        var bytes = new List<byte>(s.Length * 3 / 4);
        uint buffer = 0;
        int bits = 0;
        foreach (var ch in s)
        {
            uint v;
            if (ch >= 'A' && ch <= 'Z') v = (uint)(ch - 'A');
            else if (ch >= 'a' && ch <= 'z') v = (uint)(ch - 'a' + 26);
            else if (ch >= '0' && ch <= '9') v = (uint)(ch - '0' + 52);
            else if (ch == '-') v = 62;
            else if (ch == '_') v = 63;
            else return null;
            // Each character adds six bits and a byte is emitted once eight are pending. Example:
            // two characters give 12 bits, one byte is emitted, and the remaining four bits are
            // dropped at the end. Only the low bits are read, so bits shifted out of the uint do
            // not matter.
            buffer = (buffer << 6) | v;
            bits += 6;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
            }
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// A payload without pos gets these defaults: zero discount and every permission off.
    /// </summary>
    public sealed record PosLimits(
        double MaxDiscountPercent = 0,
        bool CanVoid = false,
        bool CanRefundWithoutReceipt = false,
        bool CanApprove = false,
        bool CanHallAdmin = false);

    /// <summary>Полезная нагрузка grant’а. sections — «{id: r|w}», «*» — любая секция;
    /// pos — лимиты офлайн-авторизации; pii — коды допуска к персональным данным;
    /// sub с префиксом «bridge:» — сервисный grant.</summary>
    public sealed record Claims(
        string Iss,
        string Brand,
        string OwnerId,
        string Sub,
        string RoleId,
        IReadOnlyDictionary<string, string> Sections,
        PosLimits Pos,
        IReadOnlyList<string> LocationIds,
        string InstallationId,
        string Surface,
        long Iat,
        long Exp,
        string Jti,
        IReadOnlyList<string>? Pii = null)
    {
        public bool IsService => Sub.StartsWith("bridge:", StringComparison.Ordinal);

        /// <summary>
        /// Personal-data codes never apply to service grants or KDS surfaces, matching ResolvePii;
        /// a null or empty list grants nothing.
        /// </summary>
        public bool HasPii(string kind) => !IsService
            && !string.Equals(Surface, SurfaceKds, StringComparison.OrdinalIgnoreCase)
            && Pii is { Count: > 0 } && Pii.Contains(kind, StringComparer.Ordinal);

        /// <summary>«r»/«w» секции, иначе wildcard «*», иначе «».</summary>
        public string SectionLevel(string id) =>
            Sections.TryGetValue(id, out var v) ? v : Sections.TryGetValue(Wildcard, out var any) ? any : "";

        /// <summary>
        /// A "*" entry covers every location; an empty list covers none.
        /// </summary>
        public bool CoversLocation(string id) => LocationIds.Any(l => l == Wildcard || l == id);

        /// <summary>
        /// True when next grants less on at least one axis: a section lost or dropped from "w", a
        /// lost "*" location, a concrete location no longer covered, or a lost pii code. Extra
        /// rights in next do not offset a loss. Grants for another owner, sub or issuer are not
        /// compared and give false.
        /// </summary>
        public bool NarrowedBy(Claims next)
        {
            if (next.OwnerId != OwnerId || next.Sub != Sub || next.Iss != Iss) return false;
            foreach (var (sectionId, reach) in Sections)
            {
                var nr = next.SectionLevel(sectionId);
                if (nr.Length == 0 || (reach == "w" && nr != "w")) return true;
            }

            if (LocationIds.Contains(Wildcard) && !next.LocationIds.Contains(Wildcard)) return true;
            if (LocationIds.Any(l => l != Wildcard && !next.CoversLocation(l))) return true;
            if (Pii is { Count: > 0 } pii && pii.Any(k => !next.HasPii(k))) return true;
            return false;
        }

        /// <summary>
        /// Fields of the wrong JSON type degrade rather than throw: a non-string section level
        /// becomes "", non-string location and pii items are dropped, and a missing pii array
        /// leaves Pii null rather than empty.
        /// </summary>
        internal static Claims From(JsonObject o)
        {
            var sections = new Dictionary<string, string>(StringComparer.Ordinal);
            if (o["sections"] is JsonObject so)
                foreach (var (k, v) in so)
                    sections[k] = v is JsonValue sv && sv.GetValueKind() == System.Text.Json.JsonValueKind.String
                        ? sv.GetValue<string>() : "";
            var locs = new List<string>();
            if (o["locationIds"] is JsonArray la)
                foreach (var item in la)
                    if (item is JsonValue lv && lv.GetValueKind() == System.Text.Json.JsonValueKind.String)
                        locs.Add(lv.GetValue<string>());
            PosLimits? pos = null;
            if (o["pos"] is JsonObject po)
                pos = new PosLimits(
                    Num(po["maxDiscountPercent"]),
                    Bool(po["canVoid"]),
                    Bool(po["canRefundWithoutReceipt"]),
                    Bool(po["canApprove"]),
                    Bool(po["canHallAdmin"]));
            List<string>? pii = null;
            if (o["pii"] is JsonArray pa)
            {
                pii = new List<string>();
                foreach (var item in pa)
                    if (item is JsonValue pv && pv.GetValueKind() == System.Text.Json.JsonValueKind.String)
                        pii.Add(pv.GetValue<string>());
            }
            // iat and exp are read as exact integers first, because IntegerOf refuses raw text
            // such as 1.5 or 1e9; otherwise the double is truncated, so 1700000000.9 becomes
            // 1700000000 and a missing value becomes 0.
            return new Claims(
                Str(o, "iss"),
                Str(o, "brand"),
                Str(o, "ownerId"),
                Str(o, "sub"),
                Str(o, "roleId"),
                sections,
                pos ?? new PosLimits(),
                locs,
                Str(o, "installationId"),
                Str(o, "surface"),
                IntegerOf(o["iat"]) ?? (long)Num(o["iat"]),
                IntegerOf(o["exp"]) ?? (long)Num(o["exp"]),
                Str(o, "jti"),
                pii);
        }

        private static string Str(JsonObject o, string key) => JsonText.Str(o, key) ?? "";

        private static double Num(JsonNode? n) => NumberOf(n) ?? 0;

        private static bool Bool(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;
    }

    /// <summary>
    /// Each null field disables that check in Verify; Now is Unix time in seconds.
    /// </summary>
    public sealed record Expect(
        string? Iss = null,
        string? OwnerId = null,
        string? Sub = null,
        string? InstallationId = null,
        long? Now = null);

    /// <summary>
    /// The private constructor keeps the nested Valid and Rejected records as the only possible
    /// results.
    /// </summary>
    public abstract record VerifyResult
    {
        private VerifyResult() { }

        public sealed record Valid(Claims Claims) : VerifyResult;
        public sealed record Rejected(string Code) : VerifyResult;
    }

    /// <summary>
    /// A null or empty Sections list skips the section check, so Write then has no effect.
    /// </summary>
    public sealed record Need(
        IReadOnlyList<string>? Sections = null,
        bool Write = false,
        string? LocationId = null,
        bool Dangerous = false);

    public sealed record Decision(bool Allowed, string Code);

    /// <summary>План издания: TtlSeconds — срок grant’а; PointNetworkDisabled — локация
    /// задана, а сеть точки выключена; LanDays — LAN-календарные дни (пусто вне LAN-режима).</summary>
    public sealed record WaiterIssuePlan(long TtlSeconds, bool PointNetworkDisabled, IReadOnlyList<string> LanDays);

    /// <summary>Политика приёма waiter-grant’а. WipeLocal — только для отозванного grant’а.</summary>
    public sealed record WaiterAdmitDecision(bool LanAdmitted, bool ActionAllowed, string Code, bool WipeLocal);
}
