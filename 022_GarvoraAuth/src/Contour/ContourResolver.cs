using Garvora.Auth.Net;
using Garvora.Auth.Tokens;
using Garvora.Core.Config;
using Garvora.Core.Net;

namespace Garvora.Auth.Contour;

/// The resolver's verdict. `Explicit` is true only for a manual brand pin — the one case where every
/// circuit error surfaces instead of falling over.
public sealed record Decision(BrandCircuit Preferred, IReadOnlyList<BrandInfo> Candidates, bool Explicit = false);

/// The ecosystem resolver — `client_login.md` § Ecosystem selection. Pure logic; platform-varying
/// signals (locale) are injected by the desktop.
public sealed class ContourResolver
{
    private const string Ru = "RU";
    private readonly IContourSettings _settings;
    private readonly Func<CancellationToken, Task<string>> _geo;
    private readonly Func<string> _region;
    private readonly Func<string> _tz;

    public ContourResolver(IContourSettings settings, Func<CancellationToken, Task<string>> geoCountry = null, Func<string> regionCountry = null, Func<string> tzCountry = null)
    {
        _settings = settings;
        var d = geoCountry;
        if (geoCountry is null)
        {
            // A missing signal source returns null, so the chain simply skips it.
            d = (CancellationToken _) => Task.FromResult<string>(null);
        }
        _geo = d;
        var f = regionCountry;
        if (regionCountry is null)
        {
            f = delegate { return null; };
        }
        _region = f;
        var m = tzCountry;
        if (tzCountry is null)
        {
            m = delegate { return null; };
        }
        _tz = m;
    }

    public static ContourResolver Create(IContourSettings settings, AuthHttp http)
    {
        return new ContourResolver(settings, (CancellationToken ct) => GeoCountry.FetchAsync(http, ct), RegionCountry.Current, TzCountry.Current);
    }

    /// A manual brand pin's target, if one resolves — the pin wins over ring and circuit alike.
    public BrandInfo ExplicitBrand => Brands.ByDomain(_settings.BrandDomain);

    /// Resolve and order for failover — login calls, never per-request. Chain: (1) manual brand pin,
    /// (2) sticky pair, (3) mode override, (4) geo, (5) region, (6) timezone, (7) AWS.
    public async Task<Decision> ResolveAsync(CancellationToken ct = default)
    {
        // A pin that names no known brand is ignored, and resolution continues down the chain.
        var b = Brands.ByDomain(_settings.BrandDomain);
        if (b is not null)
        {
            // The pinned brand is the only candidate, so there is no failover to the other
            // circuit.
            return new Decision(b.Circuit, new[] { b }, Explicit: true);
        }
        var s = _settings.Sticky;
        if (s is not null)
        {
            // A saved sticky pair outranks the mode setting, so ForceAws or ForceYc has no effect
            // while a sticky pair exists.
            return Make(s.Circuit, s.BrandDomain);
        }
        BrandCircuit c, r;
        BrandCircuit i;
        var m = _settings.Mode;
        if (m == ContourMode.ForceAws)
        {
            return Make(BrandCircuit.Aws);
        }
        if (m == ContourMode.ForceYc)
        {
            return Make(BrandCircuit.Yc);
        }
        string geo = null;
        // Any geo failure counts as no signal. Only cancellation requested through this caller's
        // ct propagates.
        try
        {
            var pending = _geo(ct).ConfigureAwait(false);
            geo = await pending;
        }
        catch (Exception f) when (!(f is OperationCanceledException) || !ct.IsCancellationRequested)
        {
        }
        var t = CountryOf(geo);
        if (t.HasValue)
        {
            c = t.GetValueOrDefault();
            return Make(c);
        }
        // A region or timezone callback that throws also counts as no signal.
        t = CountryOf(SafeCall(_region));
        if (t.HasValue)
        {
            r = t.GetValueOrDefault();
            return Make(r);
        }
        t = CountryOf(SafeCall(_tz));
        if (t.HasValue)
        {
            i = t.GetValueOrDefault();
            return Make(i);
        }
        // When no signal is usable, AWS is the default.
        return Make(BrandCircuit.Aws);
    }

    private static string SafeCall(Func<string> f)
    {
        try
        {
            return f();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static BrandCircuit? CountryOf(string country)
    {
        var c = country?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(c))
        {
            return null;
        }
        // Only RU maps to Yandex. Any other non-empty code, e.g. " de" read as "DE", picks AWS. So
        // a non-RU geo or region ends the chain before the later signals are read.
        return (c == Ru) ? BrandCircuit.Yc : BrandCircuit.Aws;
    }

    /// Preferred circuit first, then the other (adopted-parent sticky wins within its circuit);
    /// `preferDomain` hits the pool subdomain's own ecosystem first when its host decided the circuit.
    private static Decision Make(BrandCircuit preferred, string preferDomain = null)
    {
        var pr = preferred;
        // Only the preferred circuit's targets receive preferDomain. The other circuit's targets
        // follow them, e.g. 2 preferred plus 3 others make a 5-entry list.
        var a = Brands.LoginTargets(preferred, preferDomain);
        var c = Brands.LoginTargets(CircuitWire.Other(preferred));
        var idx = 0;
        var cands = new BrandInfo[a.Count + c.Count];
        foreach (var d in a)
        {
            var b = d;
            cands[idx] = b;
            idx++;
        }
        foreach (var e in c)
        {
            var b = e;
            cands[idx] = b;
            idx++;
        }
        return new Decision(pr, cands);
    }
}
