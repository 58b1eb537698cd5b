/*
 * Checks the parts of a preference identity against fixed patterns and joins them into
 * colon-separated key strings. CacheKey tests brand, tenant, actor, app and device in that order,
 * throwing PrefKeyException coded for the first part that fails, then joins all five under a
 * versioned prefix. IdentityKey joins four parts, leaving out the device, and validates nothing.
 */
using System.Text.RegularExpressions;

namespace Garvora.UiPersonalization;

/// Identity + canonical key encodings (spec §6.1 / §8).

/// Required identity: (brand, tenantId, actorId, app, deviceId) — no optional member.
public sealed record PrefIdentity(
    string Brand, string TenantId, string ActorId, string App, string DeviceId)
{
    public const string Anon = "anon";
    public bool IsAnonymous => ActorId == Anon;
}

/// Identity or device id is outside the pinned portable grammar.
public sealed class PrefKeyException : ArgumentException
{
    public PrefKeyException(string code) : base(code) { }
}

public static partial class PrefKeys
{
    // Shared-server baseline cache key (§6.1). Typed exception for bad parts.
    public static string CacheKey(PrefIdentity id)
    {
        if (!BrandRe().IsMatch(id.Brand)) throw new PrefKeyException("bad_brand");
        if (!SubjectRe().IsMatch(id.TenantId)) throw new PrefKeyException("bad_tenant");
        if (!id.IsAnonymous && !SubjectRe().IsMatch(id.ActorId)) throw new PrefKeyException("bad_actor");
        if (!AppRe().IsMatch(id.App)) throw new PrefKeyException("bad_app");
        if (!DeviceRe().IsMatch(id.DeviceId)) throw new PrefKeyException("bad_device");
        // No pattern admits ':', so separators stay unambiguous; e.g. brand "a.b", tenant "t1",
        // actor "anon", app "admin", device "dev12345" gives
        // "uiprefs:v1:a.b:t1:anon:admin:dev12345".
        return $"uiprefs:v1:{id.Brand}:{id.TenantId}:{id.ActorId}:{id.App}:{id.DeviceId}";
    }

    // Device-queue associative key (§6.1).
    public static string IdentityKey(string brand, string tenantId, string actorId, string app)
        => $"{brand}:{tenantId}:{actorId}:{app}";

    /// <summary>
    /// No validation here, so this returns a key even for parts CacheKey would reject.
    /// </summary>
    public static string IdentityKey(PrefIdentity id)
        => IdentityKey(id.Brand, id.TenantId, id.ActorId, id.App);

    public static bool IsSubject(string? v) => v is not null && SubjectRe().IsMatch(v);
    public static bool IsDeviceId(string? v) => v is not null && DeviceRe().IsMatch(v);
    public static bool IsMutationId(string? v) => v is not null && MutationRe().IsMatch(v);

    /// <summary>
    /// Brand needs at least two dot-joined lowercase labels: "a.b" matches, "ab" does not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9-]+(\\.[a-z0-9-]+)+$")] private static partial Regex BrandRe();
    [GeneratedRegex("^[A-Za-z0-9_-]{1,128}$")] private static partial Regex SubjectRe();
    /// <summary>
    /// App is one of five fixed names or "native-" plus 2 to 24 characters, e.g. "native-ios".
    /// </summary>
    [GeneratedRegex("^(admin|client|crm|sa|studio|native-[a-z0-9-]{2,24})$")] private static partial Regex AppRe();
    [GeneratedRegex("^[A-Za-z0-9_-]{8,64}$")] private static partial Regex DeviceRe();
    /// mid shape (server may mint/rewrite).
    [GeneratedRegex("^[A-Za-z0-9_-]{8,64}$")] private static partial Regex MutationRe();
}
