/*
 * Holds a fixed catalogue of brand sites and the lookups over it. Each BrandInfo holds one site's
 * domain and service endpoints. Brands exposes each site as a static field, lists them in All in a
 * set order, and keeps per-domain tables of pool facts and feature flags. Lookups find a site from
 * a domain or a full host, then order sites for login and probing by circuit and by shared user
 * pool. SamePool and PoolRepresentative decide which sites form a pool and which one stands for
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Core.Config;

/// <summary>
/// Positional record, so equality compares every field; CodeLoginTargets relies on this through
/// List.Contains.
/// </summary>
public sealed record BrandInfo(
    string Domain,
    string ApiBase,
    string WsUrl,
    BrandCircuit Circuit,
    string CounterpartDomain,
    string DataBucket,
    string OrdersBucket,
    string CdnBase,
    string ImagesBase,
    string OrdersPublicBase,
    string AdminWebBase,
    string CodesHost)
{
    /// <summary>
    /// Built from ApiBase, so sites sharing an API host, such as GarvoraTr, SymevioTr and
    /// TelsavexAl on api.pritero.example, share this URL and TelemetryUrl.
    /// </summary>
    public string LoginCodeUrl => ApiBase + "/auth/login-code";
    public string TelemetryUrl => ApiBase + "/telemetry/errors";
    public override string ToString() => Domain;
}

public static class Brands
{
    public static readonly BrandInfo PriteroGe = new(
        "pritero.example", "https://api.pritero.example", "wss://ws.pritero.example", BrandCircuit.Aws, "",
        "data.pritero", "o.pritero.example", "https://cdn.pritero.example", "https://i.pritero.example", "https://s3.amazonaws.com/o.pritero.example",
        "https://admin.pritero.example", "c.pritero.example");

    public static readonly BrandInfo GarvoraCom = new(
        "garvora-com.example", "https://api.garvora-com.example", "wss://ws.garvora-com.example", BrandCircuit.Aws, "garvora-ru.example",
        "data.garvora-com.example", "o.garvora-com.example", "https://cdn.garvora-com.example", "https://i.garvora-com.example", "https://s3.amazonaws.com/o.garvora-com.example",
        "https://admin.garvora-com.example", "c.garvora-com.example");

    public static readonly BrandInfo GarvoraGe = new(
        "garvora-ge.example", "https://api.garvora-ge.example", "wss://ws.garvora-ge.example", BrandCircuit.Aws, "",
        "data.garvora-ge.example", "o.garvora-ge.example", "https://cdn.garvora-ge.example", "https://i.garvora-ge.example", "https://s3.eu-central-1.amazonaws.com/o.garvora-ge.example",
        "https://admin.garvora-ge.example", "c.garvora-ge.example");

    /// <summary>
    /// Uses PriteroGe's API host rather than its own, so CodeLoginTargets treats its login-code URL
    /// as Legacy's.
    /// </summary>
    public static readonly BrandInfo GarvoraTr = new(
        "garvora-tr.example", "https://api.pritero.example", "wss://ws.garvora-tr.example", BrandCircuit.Aws, "",
        "data.garvora-tr.example", "o.garvora-tr.example", "https://cdn.garvora-tr.example", "https://i.garvora-tr.example", "https://s3.eu-central-1.amazonaws.com/o.garvora-tr.example",
        "https://admin.garvora-tr.example", "c.garvora-tr.example");

    public static readonly BrandInfo SymevioTr = new(
        "symevio.example", "https://api.pritero.example", "wss://ws.symevio.example", BrandCircuit.Aws, "",
        "data.symevio.example", "o.symevio.example", "https://cdn.symevio.example", "https://i.symevio.example", "https://s3.eu-central-1.amazonaws.com/o.symevio.example",
        "https://admin.symevio.example", "c.symevio.example");

    public static readonly BrandInfo TelsavexAl = new(
        "telsavex.example", "https://api.pritero.example", "wss://ws.telsavex.example", BrandCircuit.Aws, "",
        "data.telsavex.example", "o.telsavex.example", "https://cdn.telsavex.example", "https://i.telsavex.example", "https://s3.amazonaws.com/o.telsavex.example",
        "https://admin.telsavex.example", "c.telsavex.example");

    /// <summary>
    /// The only Yc site: its WebSocket URL carries a path, images come from the CDN host, and
    /// public orders come from the API host.
    /// </summary>
    public static readonly BrandInfo GarvoraRu = new(
        "garvora-ru.example", "https://api.garvora-ru.example", "wss://ws.garvora-ru.example/ws-garvora", BrandCircuit.Yc, "garvora-com.example",
        "data.garvora-ru.example", "o.garvora-ru.example", "https://cdn.garvora-ru.example", "https://cdn.garvora-ru.example", "https://api.garvora-ru.example/orders",
        "https://admin.garvora-ru.example", "c.garvora-ru.example");

    /// <summary>
    /// Static initializers run in textual order, so this list and Default must stay below the brand
    /// fields or they would hold null. The order here breaks ties in the lookups that scan All.
    /// </summary>
    public static readonly IReadOnlyList<BrandInfo> All = [PriteroGe, GarvoraCom, GarvoraGe, GarvoraTr, SymevioTr, TelsavexAl, GarvoraRu];

    public static readonly BrandInfo Default = GarvoraCom;
    public static readonly BrandInfo Legacy = PriteroGe;

    /// <summary>
    /// Keyed by Domain and settable, so a caller can replace the whole table; the Yc entry holds
    /// empty strings in all but its last field.
    /// </summary>
    public static IReadOnlyDictionary<string, BrandPoolFacts> PoolFacts { get; set; } = new Dictionary<string, BrandPoolFacts>
    {
        ["pritero.example"] = new("us-east-1", "us-east-1_USERPOOLA", "YOUR_CLIENT_ID_A", "us-east-1:YOUR_IDENTITY_POOL_ID_A", "us-east-1"),
        ["garvora-com.example"] = new("us-east-1", "us-east-1_USERPOOLA", "YOUR_CLIENT_ID_A", "us-east-1:YOUR_IDENTITY_POOL_ID_A", "us-east-1"),
        ["garvora-ge.example"] = new("eu-central-1", "eu-central-1_USERPOOLB", "YOUR_CLIENT_ID_B", "eu-central-1:YOUR_IDENTITY_POOL_ID_B", "eu-central-1"),
        ["garvora-tr.example"] = new("us-east-1", "us-east-1_USERPOOLA", "YOUR_CLIENT_ID_A", "us-east-1:YOUR_IDENTITY_POOL_ID_A", "eu-central-1"),
        ["symevio.example"] = new("us-east-1", "us-east-1_USERPOOLA", "YOUR_CLIENT_ID_A", "us-east-1:YOUR_IDENTITY_POOL_ID_A", "eu-central-1"),
        ["telsavex.example"] = new("us-east-1", "us-east-1_USERPOOLA", "YOUR_CLIENT_ID_A", "us-east-1:YOUR_IDENTITY_POOL_ID_A", "us-east-1"),
        ["garvora-ru.example"] = new("", "", "", "", "ru-central1")
    };

    /// <summary>
    /// The sets use ordinal comparison, so flag names are case-sensitive; HasFeature treats a
    /// domain with no entry as having no flags.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> FeatureFlags = new Dictionary<string, IReadOnlySet<string>>
    {
        ["pritero.example"] = new HashSet<string>(["crmSweep", "dataIntake", "demoZone", "mobileApps", "sweepHot"], StringComparer.Ordinal),
        ["garvora-com.example"] = new HashSet<string>(["crmSweep", "dataIntake", "demoZone", "mobileApps", "sweepHot"], StringComparer.Ordinal),
        ["garvora-ge.example"] = new HashSet<string>(["dataIntakeInRegion"], StringComparer.Ordinal),
        ["garvora-tr.example"] = new HashSet<string>(["dataIntake", "demoZone", "staffResidencyHome"], StringComparer.Ordinal),
        ["symevio.example"] = new HashSet<string>(["dataIntake", "demoZone"], StringComparer.Ordinal),
        ["telsavex.example"] = new HashSet<string>(["dataIntake", "demoZone"], StringComparer.Ordinal),
        ["garvora-ru.example"] = new HashSet<string>(["crmSweep", "dataIntake", "demoZone", "mobileApps"], StringComparer.Ordinal)
    };

    public static BrandInfo? ByDomain(string? domain)
    {
        var needle = domain?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(needle)) return null;
        if (needle.StartsWith("www.", StringComparison.Ordinal)) needle = needle[4..];
        return All.FirstOrDefault(b => b.Domain == needle);
    }

    public static IReadOnlyList<BrandInfo> OfCircuit(BrandCircuit circuit) =>
        All.Where(b => b.Circuit == circuit).ToList();

    public static bool HasFeature(BrandInfo brand, string feature) =>
        FeatureFlags.TryGetValue(brand.Domain, out var flags) && flags.Contains(feature);

    public static IReadOnlyList<BrandInfo> WithFeature(string feature) =>
        All.Where(b => HasFeature(b, feature)).ToList();

    /// <summary>
    /// An empty CounterpartDomain finds no site and falls back to Default, so PriteroGe maps to
    /// GarvoraCom.
    /// </summary>
    public static BrandInfo CounterpartOf(BrandInfo brand) =>
        ByDomain(brand.CounterpartDomain) ?? Default;

    public static BrandInfo? ByHost(string? host)
    {
        var raw = host?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(raw)) return null;
        var scheme = raw.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) raw = raw[(scheme + 3)..];
        var slash = raw.IndexOf('/');
        if (slash >= 0) raw = raw[..slash];
        var colon = raw.IndexOf(':');
        if (colon >= 0) raw = raw[..colon];
        while (raw.Length > 0)
        {
            var hit = ByDomain(raw);
            if (hit is not null) return hit;
            var dot = raw.IndexOf('.');
            if (dot < 0) return null;
            raw = raw[(dot + 1)..];
        }
        return null;
    }

    public static IReadOnlyList<BrandInfo> LoginTargets(BrandCircuit circuit, string? preferDomain = null)
    {
        // A preferred domain on the other circuit is ignored rather than put first.
        var preferred = ByDomain(preferDomain);
        if (preferred is not null && preferred.Circuit != circuit) preferred = null;

        if (circuit == BrandCircuit.Aws)
        {
            // The list starts with the preferred site or Default, then adds one representative for
            // each further pool among Aws sites, so no two entries share a UserPoolId.
            var first = preferred ?? Default;
            var list = new List<BrandInfo> { first };
            foreach (var b in OfCircuit(BrandCircuit.Aws))
            {
                if (list.Any(o => SamePool(o, b))) continue;
                list.Add(PoolRepresentative(b));
            }

            return list;
        }

        // Yc sites in All order, with the preferred one moved to the front; with no preference
        // every Yc site is kept, because no Domain equals null.
        var yc = OfCircuit(BrandCircuit.Yc).Where(b => b.Domain != preferred?.Domain);
        if (preferred is not null) return new List<BrandInfo> { preferred }.Concat(yc).ToList();
        return yc.ToList();
    }

    public static IReadOnlyList<BrandInfo> CodeLoginTargets(string? host)
    {
        var list = new List<BrandInfo>();
        // Candidates come in this order: the host's site, Default, Legacy, then every Aws site.
        // With a null host the result is GarvoraCom, PriteroGe, GarvoraGe, because the remaining
        // Aws sites repeat api.pritero.example. Yc sites and unknown hosts add nothing.
        foreach (var b in new[] { ByHost(host), Default, Legacy }.Concat(OfCircuit(BrandCircuit.Aws)))
        {
            if (b is null || b.Circuit != BrandCircuit.Aws) continue;
            // A site is skipped when an earlier one has the same login-code URL. Example: for host
            // garvora-tr.example, Legacy is dropped because both use api.pritero.example.
            if (list.Contains(b) || list.Any(o => o.LoginCodeUrl == b.LoginCodeUrl)) continue;
            list.Add(b);
        }

        return list;
    }

    public static IReadOnlyList<BrandInfo> AwsProbeOrder(BrandInfo assumed)
    {
        // A Yc site falls back to Default. The result is that site followed by the other Aws sites
        // in its pool, in All order; it appears only once because rest excludes it.
        var first = assumed.Circuit == BrandCircuit.Aws ? assumed : Default;
        var rest = OfCircuit(BrandCircuit.Aws).Where(b => b != first && SamePool(b, first));
        return [first, .. rest];
    }

    public static string WsUrlFor(BrandInfo sessionBrand)
    {
        // Aws sites in Legacy's pool connect to Legacy's WebSocket URL; other Aws sites and every
        // Yc site use their own.
        if (sessionBrand.Circuit == BrandCircuit.Yc) return sessionBrand.WsUrl;
        return SamePool(sessionBrand, Legacy) ? Legacy.WsUrl : sessionBrand.WsUrl;
    }

    /// <summary>
    /// Ordinal, case-sensitive comparison of UserPoolId.
    /// </summary>
    public static bool SamePool(BrandInfo a, BrandInfo b) =>
        string.Equals(a.UserPoolId, b.UserPoolId, StringComparison.Ordinal);

    public static BrandInfo PoolRepresentative(BrandInfo anyOfPool)
    {
        // Default wins over Legacy when both share the pool. Otherwise the first site in All with
        // that pool is used. First throws InvalidOperationException when nothing matches, so the
        // argument must share a pool with some site in All.
        if (SamePool(anyOfPool, Default)) return Default;
        if (SamePool(anyOfPool, Legacy)) return Legacy;
        return All.First(b => SamePool(b, anyOfPool));
    }

    public static BrandInfo? ByUserPoolId(string? userPoolId)
    {
        // A blank ID returns null. Otherwise the first exact match is mapped to its pool
        // representative, so every site of a pool gives the same result.
        if (string.IsNullOrWhiteSpace(userPoolId)) return null;
        var match = All.FirstOrDefault(b => b.UserPoolId == userPoolId);
        return match is null ? null : PoolRepresentative(match);
    }

    public static string RegionOfPool(string? userPoolId)
    {
        if (string.IsNullOrWhiteSpace(userPoolId)) return "";
        // Takes the text before the first underscore: eu-central-1_USERPOOLB gives eu-central-1.
        // With no underscore, or one at index 0, the result is an empty string.
        var i = userPoolId.IndexOf('_');
        return i <= 0 ? "" : userPoolId[..i];
    }

    public static string StorageRegionOfBucket(string? bucket, string fallback = "us-east-1")
    {
        var needle = bucket?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(needle)) return fallback;
        foreach (var b in All)
        {
            // Only Aws sites with a StorageRegion are checked, and case is ignored. A Yc bucket
            // such as o.garvora-ru.example therefore returns fallback, and the first match in All
            // order wins.
            if (b.Circuit != BrandCircuit.Aws || string.IsNullOrEmpty(b.StorageRegion)) continue;
            if (string.Equals(b.DataBucket, needle, StringComparison.OrdinalIgnoreCase)
                || string.Equals(b.OrdersBucket, needle, StringComparison.OrdinalIgnoreCase))
            {
                return b.StorageRegion;
            }
        }

        return fallback;
    }
}
