namespace Garvora.Core.Config;

public static class Brands
{
    public static readonly BrandInfo PriteroGe = new(
        Domain: "pritero.ge",
        ApiBase: "https://api.pritero.ge",
        WsUrl: "wss://ws.pritero.ge",
        Circuit: BrandCircuit.Aws,
        CounterpartDomain: "",
        DataBucket: "data.pritero",
        OrdersBucket: "o.pritero.ge",
        CdnBase: "https://cdn.pritero.ge",
        ImagesBase: "https://i.pritero.ge",
        OrdersPublicBase: "https://s3.amazonaws.com/o.pritero.ge",
        AdminWebBase: "https://admin.pritero.ge",
        CodesHost: "c.pritero.ge");

    public static readonly BrandInfo GarvoraCom = new(
        Domain: "garvora.com",
        ApiBase: "https://api.garvora.com",
        WsUrl: "wss://ws.garvora.com",
        Circuit: BrandCircuit.Aws,
        CounterpartDomain: "garvora.ru",
        DataBucket: "data.garvora.com",
        OrdersBucket: "o.garvora.com",
        CdnBase: "https://cdn.garvora.com",
        ImagesBase: "https://i.garvora.com",
        OrdersPublicBase: "https://s3.amazonaws.com/o.garvora.com",
        AdminWebBase: "https://admin.garvora.com",
        CodesHost: "c.garvora.com");

    public static readonly BrandInfo GarvoraRu = new(
        Domain: "garvora.ru",
        ApiBase: "https://api.garvora.ru",
        WsUrl: "wss://ws.garvora.ru/ws-garvora",
        Circuit: BrandCircuit.Yc,
        CounterpartDomain: "garvora.com",
        DataBucket: "data.garvora.ru",
        OrdersBucket: "o.garvora.ru",
        CdnBase: "https://cdn.garvora.ru",
        ImagesBase: "https://cdn.garvora.ru",
        OrdersPublicBase: "https://api.garvora.ru/orders",
        AdminWebBase: "https://admin.garvora.ru",
        CodesHost: "c.garvora.ru");

    // Default = GarvoraCom, the canonical .com brand.
    public static readonly BrandInfo Default = GarvoraCom;
    public static readonly BrandInfo Legacy = PriteroGe;

    public static readonly IReadOnlyList<BrandInfo> All =
        new[] { PriteroGe, GarvoraCom, GarvoraRu };

    /// <summary>Exact domain match ("www." tolerated). Null when unknown.</summary>
    public static BrandInfo? ByDomain(string? domain)
    {
        var needle = domain?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(needle)) return null;
        if (needle.StartsWith("www.", StringComparison.Ordinal)) needle = needle[4..];
        return All.FirstOrDefault(b => b.Domain == needle);
    }

    public static IReadOnlyList<BrandInfo> OfCircuit(BrandCircuit circuit)
        => All.Where(b => b.Circuit == circuit).ToList();

    /// <summary>
    /// An empty or unknown counterpart, as on PriteroGe, falls back to Default.
    /// </summary>
    public static BrandInfo CounterpartOf(BrandInfo brand)
        => ByDomain(brand.CounterpartDomain) ?? Default;

    /// <summary>
    /// Derive a brand from any hostname, by walking up the labels:
    /// "api.garvora.ru" → "garvora.ru". Null when nothing matches.
    /// </summary>
    public static BrandInfo? ByHost(string? host)
    {
        var h = host?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(h)) return null;
        var scheme = h.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) h = h[(scheme + 3)..];
        var slash = h.IndexOf('/');
        if (slash >= 0) h = h[..slash];
        var colon = h.IndexOf(':');
        if (colon >= 0) h = h[..colon];
        while (h.Length > 0)
        {
            var hit = ByDomain(h);
            if (hit is not null) return hit;
            var dot = h.IndexOf('.');
            // A single label such as "localhost" or "ru" ends the walk with null once no dot
            // remains.
            if (dot < 0) return null;
            h = h[(dot + 1)..];
        }
        return null;
    }

    /// <summary>
    /// Fallback login targets for a circuit.
    /// YC: the preferred brand first, then the rest of the circuit.
    /// AWS: the preferred brand, else Default.
    /// </summary>
    public static IReadOnlyList<BrandInfo> LoginTargets(BrandCircuit circuit, string? preferDomain = null)
    {
        var preferred = ByDomain(preferDomain);
        // A preferred domain from the other circuit is ignored rather than mixing circuits in one
        // list.
        if (preferred is not null && preferred.Circuit != circuit) preferred = null;
        // AWS always yields exactly one target, even when no preference is given.
        if (circuit == BrandCircuit.Aws) return new[] { preferred ?? Default };

        var others = OfCircuit(BrandCircuit.Yc).Where(b => b.Domain != preferred?.Domain);
        // Without a usable preference, YC targets keep the order of All.
        return preferred is not null ? new List<BrandInfo>([preferred, .. others]) : others.ToList();
    }

    /// <summary>
    /// Preflight order for the code-login endpoint: the host's brand, then
    /// Default, Legacy and the rest of the AWS circuit. AWS brands only,
    /// each once.
    /// </summary>
    public static IReadOnlyList<BrandInfo> CodeLoginTargets(string? host)
    {
        var ordered = new List<BrandInfo>();
        foreach (var brand in new[] { ByHost(host), Default, Legacy }
                     .Concat(OfCircuit(BrandCircuit.Aws)))
        {
            // ByHost may return null and Default or Legacy may repeat the host's brand; both are
            // dropped so each AWS brand appears once, in first-seen order.
            if (brand is not null && brand.Circuit == BrandCircuit.Aws && !ordered.Contains(brand))
                ordered.Add(brand);
        }
        return ordered;
    }

    /// <summary>Login-time AWS probe order: the assumed brand when on AWS, else Default, then the rest of the pool.</summary>
    public static IReadOnlyList<BrandInfo> AwsProbeOrder(BrandInfo assumed)
    {
        var first = assumed.Circuit == BrandCircuit.Aws ? assumed : Default;
        // Reference comparison is enough because every BrandInfo comes from the static instances
        // in All.
        var rest = OfCircuit(BrandCircuit.Aws).Where(b => b != first);
        return new List<BrandInfo>(new[] { first }.Concat(rest));
    }

    public static string WsUrlFor(BrandInfo sessionBrand)
        => sessionBrand.Circuit == BrandCircuit.Yc ? sessionBrand.WsUrl : Legacy.WsUrl;
}
