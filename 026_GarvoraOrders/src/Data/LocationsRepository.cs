using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Staff;
using Garvora.Core.Storage;

namespace Garvora.Orders.Data;

/// <summary>
/// The multi-location read: from <c>users/{ownerId}/userprofile.json</c> + each owned location's
/// <c>profile.location.json</c>, the list of branches the signed-in owner may use.
///
/// <para>💡 The blob read is injected (<c>read</c>: relative key → body), so tests drive every path
/// with canned JSON; the <c>ownerId</c>/<c>bucket</c> plumbing is <see cref="ISessionProviding"/> +
/// <see cref="IS3Storing"/> via the instance members.</para>
///
/// <para>🔑 A default profile is used when the per-location blob is missing: the location still
/// appears in the picker, the <c>userprofile</c> entry supplies id+name and every operational
/// per-location read falls back.</para>
/// </summary>
public sealed class LocationsRepository
{
    /// <summary>
    /// A null scope makes both the fetch and the peek use owner access.
    /// </summary>
    public LocationsRepository(
        IS3Storing storage, ISessionProviding sessions, IStaffLocationScope? scope = null)
    {
        _storage = storage;
        _sessions = sessions;
        _scope = scope;
    }

    private readonly IS3Storing _storage;
    private readonly ISessionProviding _sessions;
    private readonly IStaffLocationScope? _scope;

    // MARK: - Pure decoding (unit-tested)

    /// <summary>
    /// True when <c>commerce.tax.rates</c> lists at least one rate and <c>commerce.tax.inclusive</c>
    /// is not true, i.e. tax is added on top of the shown prices.
    /// </summary>
    public static bool CommerceAddsTaxOnTop(JsonNode? commerce)
    {
        if (commerce is not JsonObject co
            || co["tax"] is not JsonObject tax
            || tax["rates"] is not JsonArray rates)
        {
            return false;
        }
        // Only a JSON boolean true counts as inclusive. A missing flag, false or the string "true"
        // all mean tax is added on top.
        bool inclusive = tax["inclusive"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        // An empty rates array means no tax on top, whatever the inclusive flag says.
        return rates.Count > 0 && !inclusive;
    }

    /// <summary>
    /// Build the add-on tax rule from the authored <c>settings.tax</c>, or <c>null</c> when the
    /// venue doesn't take tax on top.
    /// </summary>
    public static AddOnTaxRule? AddOnTaxRuleOf(LocationSettings? settings)
    {
        // TaxEnabled must be exactly true. A null TaxInclusive counts as not inclusive.
        if (settings?.TaxEnabled != true || settings.TaxInclusive == true)
        {
            return null;
        }
        // ToJsonString().Trim('"') accepts both a JSON number and a numeric string, so 8.5 and
        // "8.5" both give 8.5. Invariant culture means "8,5" fails and the rule becomes null.
        double? rate = settings.TaxRate is JsonValue v
            && double.TryParse(v.ToJsonString().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                ? r : null;
        // Rejects zero, negatives and NaN through the pattern. The IsFinite check is still needed
        // because "1e400" parses to positive infinity, which passes "> 0".
        if (rate is not (> 0 and var ok) || !double.IsFinite(ok))
        {
            return null;
        }
        // Any apply-to value other than "subtotal_plus_service" falls back to "subtotal". A
        // missing label becomes an empty string.
        return new AddOnTaxRule(ok,
            settings.TaxApplyTo == "subtotal_plus_service" ? "subtotal_plus_service" : "subtotal",
            settings.TaxLabel?.Trim() ?? "");
    }

    /// <summary>
    /// The authored <c>settings.corporateFiscal</c> VALUE, validated down onto the helper's
    /// 3-arm union, defaulting to <c>"prepaid"</c>.
    /// </summary>
    public static string CorporateFiscalModeOf(JsonNode? raw)
    {
        string? raw2 = raw is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
        // Only the exact lowercase strings match. A non-string, null or any other text yields
        // "prepaid".
        return raw2 is "credit" or "exclude" ? raw2 : "prepaid";
    }

    /// <summary>Decode the authored <c>settings.menuDisplay</c> (disclaimer + translations map; null when not an object).</summary>
    public static MenuDisplaySettings? MenuDisplayOf(JsonNode? raw)
    {
        if (raw is not JsonObject m)
        {
            return null;
        }
        string? disclaimer = m["allergenDisclaimer"] is JsonValue d && d.GetValueKind() == JsonValueKind.String
            ? d.GetValue<string>()
            : null;
        Dictionary<string, string>? map = null;
        if (m["allergenDisclaimerTranslations"] is JsonObject t)
        {
            foreach (var (code, node) in t)
            {
                // Blank translations are skipped, while kept text is stored untrimmed. The map
                // stays null, not empty, when nothing qualifies.
                if (node is JsonValue v && v.GetValueKind() == JsonValueKind.String
                    && v.GetValue<string>() is { } text && text.Trim().Length > 0)
                {
                    (map ??= new Dictionary<string, string>(StringComparer.Ordinal))[code] = text;
                }
            }
        }
        // An object with neither key still returns non-null settings whose members are null.
        return new MenuDisplaySettings(disclaimer, map);
    }

    /// <summary>
    /// The authored <c>settings.suggestedTipPercentages</c> presets: a positive finite number below
    /// 100 per element (JSON number or numeric string), rounded, in authored order; anything else
    /// is skipped. Absent or not an array → none.
    /// </summary>
    public static IReadOnlyList<int> TipPresetsOf(JsonNode? raw)
    {
        if (raw is not JsonArray arr)
        {
            return Array.Empty<int>();
        }
        var presets = new List<int>();
        foreach (var element in arr)
        {
            // A JSON string element fails TryGetValue<double>, so the second arm handles numeric
            // strings like "15". Anything else, including booleans and nested objects, becomes
            // null and is skipped.
            double? value = element is JsonValue v && v.TryGetValue<double>(out var d) ? d
                : element is JsonValue s && s.TryGetValue<string>(out var str) && double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p
                : null;
            if (value is > 0 and var ok && double.IsFinite(ok) && ok < 100)
            {
                // Midpoints round away from zero, so 12.5 gives 13 rather than 12. A value of 99.6
                // passes the "< 100" check and is stored as 100.
                presets.Add((int)Math.Round(ok, MidpointRounding.AwayFromZero));
            }
        }
        return presets;
    }

    /// <summary>
    /// Decode the <c>userprofile</c> ⊕ per-location documents into the picker list. The read is
    /// injected (<c>relativeKeyInBucket</c> → body), so tests drive every path with canned JSON and
    /// the same function serves the live wrapper and each demo.
    /// <para>⚠️ A missing or malformed userprofile → null. A missing or malformed PER-LOCATION
    /// blob → a default built from the profile entry.</para>
    /// </summary>
    public static async Task<IReadOnlyList<LocationInfo>?> AssembleAsync(
        string ownerId, Func<string, Task<string?>> read)
    {
        string? profileBody = await read($"users/{ownerId}/userprofile.json").ConfigureAwait(false);
        if (profileBody is null)
        {
            return null;
        }
        UserProfile? profile;
        // Only JsonException is caught. A body of "null" deserializes to null and is caught by the
        // next check.
        try { profile = GarvoraJson.Deserialize<UserProfile>(profileBody); }
        catch (JsonException) { return null; }
        if (profile is null)
        {
            return null;
        }

        // All per-location reads run concurrently. Results keep the profile's dictionary order,
        // and an exception thrown by one read faults the whole call. A null locations map gives an
        // empty list, not null.
        var items = await Task.WhenAll((profile.Locations ?? new Dictionary<string, UserProfileLocation>()).Select(async kv =>
        {
            LocationProfile? lp = await ReadLocation(ownerId, kv.Key, read).ConfigureAwait(false);
            return Info(kv.Key, kv.Value, lp);
        })).ConfigureAwait(false);
        return items;
    }

    /// <summary>
    /// Staff overload: filter the owner profile's <c>locations</c> down to the staff's
    /// assigned set (<see cref="StaffLocationAccess.Filter{T}"/> — owner passes through).
    /// <para>🔑 When the owner profile can't be read, each assigned location's own
    /// <c>profile.location.json</c> is read DIRECTLY instead.</para>
    /// </summary>
    public static async Task<IReadOnlyList<LocationInfo>?> AssembleAsync(
        string ownerId, Func<string, Task<string?>> read, StaffLocationAccess access)
    {
        // The owner profile is always tried first, even for staff. The direct per-location path is
        // used only when it yields null.
        IReadOnlyList<LocationInfo>? owner = await AssembleAsync(ownerId, read).ConfigureAwait(false);
        // Non-staff gets the owner result unchanged, including null.
        if (!access.IsStaff)
        {
            return owner;
        }
        // Fallback ids are de-duplicated case-insensitively, so "A1" and "a1" are read only once,
        // using the first spelling.
        if (owner is not null)
        {
            return access.Filter(owner, l => l.Id);
        }
        // No owner profile: read each assigned location's own profile.
        return await Task.WhenAll(access.FallbackIds.Distinct(StringComparer.OrdinalIgnoreCase).Select(async id =>
        {
            LocationProfile? lp = await ReadLocation(ownerId, id, read).ConfigureAwait(false);
            // No userprofile entry is available here, so names come from the per-location blob or
            // the id itself.
            return Info(id, null, lp);
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetch+decode one location's <c>profile.location.json</c>, or null when the body is absent
    /// or malformed.
    /// </summary>
    private static async Task<LocationProfile?> ReadLocation(
        string ownerId, string id, Func<string, Task<string?>> read)
    {
        string? body = await read($"users/{ownerId}/locations/{id}/profile.location.json").ConfigureAwait(false);
        if (body is null)
        {
            return null;
        }
        // A "null" body also decodes to null, so the location gets the default info.
        try { return GarvoraJson.Deserialize<LocationProfile>(body); }
        catch (JsonException) { return null; }
    }

    private static LocationInfo Info(string id, UserProfileLocation? meta, LocationProfile? lp)
    {
        if (lp is null)
        {
            // No per-location blob: id+name are ALWAYS resolved (userprofile entry first,
            // then the id); every operational per-location detail defaults (currency GEL,
            // tips unset, order types absent).
            return new LocationInfo(
                Id: id,
                Name: meta?.Name ?? meta?.DomainName ?? id,
                DomainName: (meta?.DomainName ?? id).ToUpperInvariant(),
                Currency: "GEL",
                Country: null,
                BusinessType: null,
                GuestOrdersBeforeAcceptance: false,
                TipsEnabled: null,
                TipPresets: null,
                DualPricingPercent: 0,
                PriceTaxInclusive: false,
                AddOnTax: null,
                PointRules: null,
                CorporateFiscalMode: "prepaid",
                PosOrderTypes: null,
                MenuDisplay: null,
                PosServiceMode: null,
                // No blob → no quote config.
                DeliveryConfig: null,
                VenuePoint: null,
                LogoUrl: null,
                DefaultLanguage: null,
                EnabledLanguages: null,
                GuestOrderAcceptanceJson: null);
        }

        LocationSettings? settings = lp.Settings;
        // Decode ONCE at the boundary; every consumer below reads the typed map.
        var deliveryConfig = DeliveryQuoteConfig.Parse(settings?.DeliveryConfig);
        // DomainName is upper-cased with the invariant culture ("cafe-one" becomes "CAFE-ONE"),
        // but the logo URL gets the un-cased name. Dual pricing is 0 unless the flag is exactly
        // true and the percent is positive and finite. TipsEnabled is false rather than null once
        // a blob exists.
        return new LocationInfo(
            Id: id,
            // Display precedence: the per-location name wins, then the per-location
            // domainName, then the userprofile fallback, then the id.
            Name: lp.Name ?? lp.DomainName ?? meta?.Name ?? meta?.DomainName ?? id,
            DomainName: (lp.DomainName ?? meta?.DomainName ?? id).ToUpperInvariant(),
            Currency: settings?.Currency ?? "GEL",
            Country: settings?.Country,
            BusinessType: settings?.BusinessType,
            GuestOrdersBeforeAcceptance: settings?.GuestOrdersBeforeAcceptance ?? false,
            // Tips are offered when an online payment provider is enabled.
            TipsEnabled: settings?.Payments?.HasEnabledOnlineProvider() ?? false,
            TipPresets: TipPresetsOf(settings?.SuggestedTipPercentages),
            DualPricingPercent: settings?.DualPricingEnabled == true && settings.DualPricingPercent is { } pct && pct > 0
                && double.IsFinite(pct) ? pct : 0,
            PriceTaxInclusive: settings?.Commerce is JsonObject co && co["tax"] is JsonObject tax && tax["rates"] is JsonArray { Count: > 0 }
                && tax["inclusive"] is JsonValue iv && iv.TryGetValue<bool>(out var ib) && ib,
            // The payment card shows the total as subtotal + THIS tax line. Inclusive or
            // unconfigured tax → null.
            AddOnTax: AddOnTaxRuleOf(settings),
            // The profile timezone and the brand's domain feed the schedule rules.
            PointRules: PointSchedule.RulesOf(settings, lp.Timezone, SessionBrand.Shared.Current.Domain),
            CorporateFiscalMode: CorporateFiscalModeOf(settings?.CorporateFiscal),
            // The payment screen's (target×mode) catalog — pure decode.
            PosOrderTypes: PosOrderTypes.ReadOrderTypes(settings?.PosOrderTypes),
            // The client display controller's two knobs (allergen disclaimer + translations).
            MenuDisplay: MenuDisplayOf(settings?.MenuDisplay),
            // Venue seating mode
            PosServiceMode: settings?.PosServiceMode,
            // Decoded delivery quote config
            DeliveryConfig: deliveryConfig,
            // The venue pin seed: the saved quote-config point when set,
            // else the lat/lon header fields. Resolved HERE because only the decoded
            // LocationProfile sees those header fields.
            VenuePoint: DeliveryQuoteConfig.VenuePoint(deliveryConfig, lp.Latitude, lp.Longitude),
            LogoUrl: Garvora.Orders.Logic.LocationLogo.Url(SessionBrand.Shared.Current.ImagesBase, lp.DomainName ?? meta?.DomainName ?? id, lp.LogoImage, lp.LogoImagePath),
            // The location's language settings.
            DefaultLanguage: settings?.DefaultLanguage,
            EnabledLanguages: LangList(settings?.EnabledLanguages),
            // The raw guestOrderAcceptance object from the settings members this build does
            // not decode, or null when absent or not an object.
            GuestOrderAcceptanceJson: settings?.UnknownFields?.TryGetValue("guestOrderAcceptance", out var g) == true && g.ValueKind == JsonValueKind.Object ? g.GetRawText() : null);
    }

    /// <summary>The trimmed, non-empty wire strings; null when absent or not an array.</summary>
    private static IReadOnlyList<string>? LangList(JsonNode? n) =>
        n is not JsonArray a
            ? null
            : new ReadOnlyCollection<string>(a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : null).Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToList());

    // MARK: - Map-feeding reads (the tablet map's pin source / the boot refresh)

    /// <summary>
    /// The feed path: CURRENT owner id at read time → staff scope resolved (owner access when
    /// there is no scope) → decode through <see cref="AssembleAsync"/>. A blob that can't be
    /// downloaded counts as absent; an unreadable owner profile with no staff fallback yields
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<LocationInfo>?> FetchAsync(CancellationToken ct = default)
    {
        // The owner id is read on every call, so a session change is picked up without rebuilding
        // the repository.
        string owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        string bucket = _sessions.Brand.DataBucket;
        // With no scope injected, the list is never filtered.
        StaffLocationAccess access = _scope is null
            ? StaffLocationAccess.Owner
            : await _scope.ResolveAsync(ct).ConfigureAwait(false);
        // "?? []" turns an unreadable owner profile with no staff fallback into an empty list, so
        // this method never returns null.
        return await AssembleAsync(owner,
            async key =>
            {
                // Any download failure other than cancellation is treated as an absent blob.
                // Cancellation propagates to the caller.
                try { return await _storage.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
            },
            access).ConfigureAwait(false) ?? [];
    }

    /// <summary>
    /// Cached state only, null when the owner or staff scope can't be peeked.
    /// </summary>
    public async Task<IReadOnlyList<LocationInfo>?> PeekAsync(CancellationToken ct = default)
    {
        string owner;
        StaffLocationAccess access;
        try
        {
            // Exceptions other than cancellation make the peek return null instead of throwing.
            owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
            // PEEK-ONLY: staff means cache-or-nothing.
            access = _scope is null
                ? StaffLocationAccess.Owner
                : await _scope.PeekAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
        // Peek-cold staff → nothing.
        if (access is null)
        {
            return null;
        }
        string bucket = _sessions.Brand.DataBucket;
        // PeekText answers synchronously from cached state. An uncached key reads as absent, so
        // only cached locations decode.
        return await AssembleAsync(owner, key => Task.FromResult(_storage.PeekText(bucket, key)), access).ConfigureAwait(false);
    }

    /// <summary>Why a staff kiosk resolved to nothing (POST-fetch).</summary>
    public StaffLocationsEmpty EmptyReason(int count) =>
        StaffLocationScopes.EmptyReason(_scope, count);
}
