/*
 * Builds and validates the client's update-status block as a JsonObject. Block turns a typed
 * UpdateReport into a raw object stamped with reportedAt and passes it to Sanitize. Sanitize
 * rebuilds a fresh object from only the fields that pass format or allowed-value checks. A bad
 * channel, current, stage or reportedAt rejects the whole block, and so does a serialized size
 * over BlockMaxBytes. Fingerprint and OutdatedBy both work on blocks in this sanitized shape.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Update;

namespace Garvora.Pos.Data;

/// <summary>
/// <c>updateReport</c> — блок состояния обновления клиента:
///
/// <list type="bullet">
///     <item>значения <b>проверяются по множествам</b>; то, что не проходит проверку,
///         <b>отбрасывается</b>;</item>
///     <item><c>brand</c> — только домен известного бренда;</item>
///     <item>блок ≤ <see cref="BlockMaxBytes"/>, иначе блок отбрасывается целиком;</item>
///     <item>перезапись — не чаще <see cref="RewriteMin"/> и только при изменении содержимого (без
///         <c>reportedAt</c>).</item>
/// </list>
/// </summary>
public static class PosUpdateReport
{
    /// <summary>Потолок размера блока.</summary>
    public const int BlockMaxBytes = 1024;

    /// <summary>Допустимые каналы.</summary>
    public static readonly string[] Channels = ["cdn", "store", "sideload", "deb", "snap", "unpacked"];

    /// <summary>
    /// A stage outside this array makes Sanitize return null for the whole block.
    /// </summary>
    public static readonly string[] Stages =
        ["hidden", "offered", "waiting", "downloading", "installing", "installed", "manual", "failed"];

    /// <summary>
    /// Optional field: an unknown result is dropped and the block is kept.
    /// </summary>
    public static readonly string[] Results = ["upToDate", "available", "unavailable", "error"];
    /// <summary>
    /// Allowed values for lastInstall; an unknown value only drops that key.
    /// </summary>
    public static readonly string[] Installs = ["closing", "installed", "systemHandled", "manual", "cancelled", "failed", "busy"];

    /// <summary>
    /// Only JSON strings count, so a numeric or boolean value yields null rather than being
    /// converted.
    /// </summary>
    private static string? Str(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private static string? Version(JsonNode? n)
    {
        var s = Str(n);
        // Accepts 1–32 ASCII letters, digits, '.', '-' or '+'; "1.4.0-beta+7" passes, while "1.4
        // 0" fails on the space.
        return s is { Length: > 0 and <= 32 } && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+') ? s : null;
    }

    private static string? Code(JsonNode? n)
    {
        var s = Str(n);
        // Unlike Version, this allows up to 64 characters and adds '_' and ':' but not '+'.
        return s is { Length: > 0 and <= 64 } && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' or ':') ? s : null;
    }

    private static string? OneOf(JsonNode? n, string[] allowed)
    {
        var s = Str(n);
        // Array.IndexOf matches exactly and is case-sensitive, so "Store" is rejected where
        // "store" passes.
        return s is not null && Array.IndexOf(allowed, s) >= 0 ? s : null;
    }

    /// <summary>
    /// Converts to UTC with millisecond precision, so any accepted time is stored in one canonical
    /// form.
    /// </summary>
    private static string Iso(DateTimeOffset t)
        => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static string? At(JsonNode? n)
    {
        var s = Str(n);
        // A time without an offset is taken as UTC, and one with an offset is shifted, so "+03:00"
        // input comes out three hours earlier with a 'Z' suffix.
        return s is { Length: > 0 and <= 40 }
               && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? Iso(t) : null;
    }

    private static void SetString(string key, string? v, ref ObjectBuilder a)
    {
        // Null or empty values leave the key absent instead of writing an empty string.
        if (!string.IsNullOrEmpty(v)) { a.o[key] = v; }
    }

    private static void SetTime(string key, DateTimeOffset? v, ref ObjectBuilder a)
    {
        if (v is { } t) { a.o[key] = Iso(t); }
    }

    /// <summary>
    /// Holds the object being filled, passed by ref so the Set helpers add keys to the same
    /// instance.
    /// </summary>
    private struct ObjectBuilder
    {
        public JsonObject o;
    }

    /// <summary>
    /// Собирает блок из <b>типизированной</b> записи и пропускает его через <see cref="Sanitize"/>.
    /// </summary>
    public static JsonObject? Block(UpdateReport? r, DateTimeOffset now)
    {
        if (r is null) { return null; }
        ObjectBuilder a;
        // The four required fields are written even when null, and Sanitize then rejects the block
        // if they fail validation.
        a.o = new JsonObject
        {
            ["channel"] = r.Channel,
            ["checks"] = r.Checks,
            ["current"] = r.Current,
            ["stage"] = r.Stage
        };
        SetTime("lastCheckAt", r.LastCheckAt, ref a);
        SetString("result", r.Result, ref a);
        SetString("available", r.Available, ref a);
        SetString("error", r.Error, ref a);
        SetTime("offeredAt", r.OfferedAt, ref a);
        SetTime("laterUntil", r.LaterUntil, ref a);
        SetTime("waitingSince", r.WaitingSince, ref a);
        SetString("failedVersion", r.FailedVersion, ref a);
        SetString("lastInstall", r.LastInstall, ref a);
        SetTime("lastInstallAt", r.LastInstallAt, ref a);
        SetString("brand", r.Brand, ref a);
        SetString("brandFrom", r.BrandFrom, ref a);
        // Stamped from the caller's clock, so reportedAt is never the reason this path is
        // rejected.
        a.o["reportedAt"] = Iso(now);
        return Sanitize(a.o);
    }

    /// <summary>
    /// Зачистка записанного и полученного: каждое значение проверяется как
    /// версия/дата/код/стадия/результат; обязательные поля без значения отбрасывают блок.
    /// </summary>
    public static JsonObject? Sanitize(System.Text.Json.Nodes.JsonNode? raw)
    {
        // Anything that is not a JSON object, including null, gives null.
        if (raw is not JsonObject src) { return null; }
        var channel = OneOf(src["channel"], Channels);
        if (channel is null) { return null; }
        var current = Version(src["current"]);
        if (current is null) { return null; }
        var stage = OneOf(src["stage"], Stages);
        if (stage is null) { return null; }
        var reportedAt = At(src["reportedAt"]);
        if (reportedAt is null) { return null; }

        var o = new JsonObject { ["channel"] = channel };
        // Only true JSON booleans are kept, so the string "true" drops the key.
        if (src["checks"] is JsonValue ck && (ck.GetValueKind() is JsonValueKind.True or JsonValueKind.False)) { o["checks"] = ck.GetValueKind() == JsonValueKind.True; }
        o["current"] = current;
        o["stage"] = stage;
        if (At(src["lastCheckAt"]) is { } lc) { o["lastCheckAt"] = lc; }
        if (OneOf(src["result"], Results) is { } res) { o["result"] = res; }
        if (Version(src["available"]) is { } av) { o["available"] = av; }
        if (Code(src["error"]) is { } err) { o["error"] = err; }
        // These three time keys share the same At validation and are each optional.
        foreach (var k in new[] { "offeredAt", "laterUntil", "waitingSince" })
        {
            if (At(src[k]) is { } t) { o[k] = t; }
        }
        if (Version(src["failedVersion"]) is { } fv) { o["failedVersion"] = fv; }
        if (OneOf(src["lastInstall"], Installs) is { } li) { o["lastInstall"] = li; }
        if (At(src["lastInstallAt"]) is { } lit) { o["lastInstallAt"] = lit; }
        // The brand is kept only when Brands.ByDomain finds an entry whose Domain equals the
        // string exactly.
        if (Str(src["brand"]) is { } brand && Brands.ByDomain(brand) is { } b && b.Domain == brand) { o["brand"] = brand; }
        if (OneOf(src["brandFrom"], UpdateSource.Tags) is { } bf) { o["brandFrom"] = bf; }
        o["reportedAt"] = reportedAt;

        // Потолок размера: слишком большой блок не сохраняется.
        return Encoding.UTF8.GetByteCount(o.ToJsonString()) <= BlockMaxBytes ? o : null;
    }

    /// <summary>Содержимое для сравнения — всё, кроме <c>reportedAt</c>.</summary>
    public static string Fingerprint(JsonObject block)
    {
        var c = new JsonObject();
        // The result only matches when key order matches, because the comparison is on the
        // serialized string.
        foreach (var (k, v) in block)
        {
            // Each value is cloned because a node already attached to block cannot be added to a
            // second JsonObject.
            if (k != "reportedAt") { c[k] = v?.DeepClone(); }
        }
        return c.ToJsonString();
    }

    /// <summary>
    /// <c>available</c> учитывается только если строго новее версии <c>current</c>.
    /// </summary>
    public static string? OutdatedBy(JsonObject block)
    {
        // Re-sanitizes first, so an invalid stored or received block yields null instead of a
        // comparison.
        var o = Sanitize(block);
        if (o is null || Str(o["available"]) is not { } av || Str(o["current"]) is not { } cur) { return null; }
        return AppVersion.IsNewer(av, cur) ? av : null;
    }

    /// <summary>Минимальный интервал между перезаписями блока.</summary>
    public static readonly TimeSpan RewriteMin = TimeSpan.FromMinutes(1);
}
