/*
 * Chooses which circuit to try first, plus the ordered list of brands to offer, using the first
 * source that gives an answer. The order is: a manually pinned brand domain, the saved sticky
 * choice, a forced mode, a geo lookup over HTTP, the OS region, the local time zone, and finally
 * AWS. Any country code that is not blank settles the choice: "RU" selects Yc and every other code
 * selects AWS.
 */
using Garvora.Auth.Tokens;
using Garvora.Core.Config;

namespace Garvora.Auth.Contour;

public sealed record Decision(BrandCircuit Preferred, IReadOnlyList<BrandInfo> Candidates, bool Explicit = false);

public sealed class ContourResolver
{
    public ContourResolver(IContourSettings settings,
        Func<CancellationToken, Task<string?>>? geoCountry = null,
        Func<string?>? regionCountry = null,
        Func<string?>? tzCountry = null)
    {
        _settings = settings;
        // Missing sources default to returning null, so their stage is skipped and the next one is
        // tried.
        _geo = geoCountry ?? (static _ => Task.FromResult<string?>(null));
        _region = regionCountry ?? (() => null);
        _tz = tzCountry ?? (() => null);
    }

    public static ContourResolver Create(IContourSettings settings, Net.AuthHttp http) =>
        new(settings, ct => GeoCountry.FetchAsync(http, ct),
            RegionCountry.Current, TzCountry.Current);

    public async Task<Decision> ResolveAsync(CancellationToken ct = default)
    {
        var pinned = Brands.ByDomain(_settings.BrandDomain);
        // Only a pinned domain yields an Explicit decision, and its candidate list holds just that
        // brand.
        if (pinned is not null) return new(pinned.Circuit, [pinned], Explicit: true);

        var sticky = _settings.Sticky;
        if (sticky is not null) return Make(sticky.Circuit, sticky.BrandDomain);

        switch (_settings.Mode)
        {
            case ContourMode.ForceAws: return Make(BrandCircuit.Aws);
            case ContourMode.ForceYc:  return Make(BrandCircuit.Yc);
        }

        string? geo = null;
        try { geo = await _geo(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { }
        if (CountryOf(geo) is { } fromGeo) return Make(fromGeo);

        if (CountryOf(SafeCall(_region)) is { } fromRegion) return Make(fromRegion);
        if (CountryOf(SafeCall(_tz)) is { } fromTz) return Make(fromTz);

        return Make(BrandCircuit.Aws);
    }

    private static string? SafeCall(Func<string?> f) { try { return f(); } catch (Exception) { return null; } }

    private static BrandCircuit? CountryOf(string? country)
    {
        var c = country?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(c)) return null;
        // For example, " ru " becomes "RU" and picks Yc, while "DE" picks AWS.
        return c == Ru ? BrandCircuit.Yc : BrandCircuit.Aws;
    }

    /// <summary>
    /// Candidates list the preferred circuit's login targets first, led by the sticky domain if
    /// there is one, followed by the other circuit's targets.
    /// </summary>
    private static Decision Make(BrandCircuit preferred, string? preferDomain = null) => new(
        preferred,
        [.. Brands.LoginTargets(preferred, preferDomain),
            .. Brands.LoginTargets(CircuitWire.Other(preferred), null)]);

    private readonly IContourSettings _settings;
    private readonly Func<CancellationToken, Task<string?>> _geo;
    private readonly Func<string?> _region;
    private readonly Func<string?> _tz;
    private const string Ru = "RU";
}

public static class GeoCountry
{
    public const string Url = "https://cdn.vendor.example/consent/geo";

    public static async Task<string?> FetchAsync(Net.AuthHttp http, CancellationToken ct = default)
    {
        try
        {
            var r = await http.GetAsync(Url, timeout: TimeSpan.FromMilliseconds(1500), ct: ct)
                              .ConfigureAwait(false);
            // A non-success response or a blank "country" field gives null. The request has a 1.5
            // second timeout.
            return r.IsSuccess ? Net.JsonRead.NonBlank(r.Json, "country")?.Trim() : null;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { return null; }
    }
}
