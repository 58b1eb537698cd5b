using Garvora.Core.Config;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Staff;
using Garvora.Core.Storage;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Orders.Data;

/// Manager Portal locations slice: userprofile + per-location
/// profile via IS3Storing; a location whose profile is missing still
/// lists from userprofile (degraded row, the web shape).
public sealed class LocationsRepository
{
    // `sessions` (the ISessionProviding companion) is threaded from the
    // call site (App.Sessions). Reads go to the session OWNER's namespace.
    private readonly IS3Storing _storage;
    private readonly ISessionProviding _sessions;
    // T1b: scope from the CALLER (HomeViewModel holds the account seam).
    private readonly IStaffLocationScope? _staffScope;

    public LocationsRepository(IS3Storing storage, ISessionProviding sessions,
        IStaffLocationScope? scope = null)
    { _storage = storage; _sessions = sessions; _staffScope = scope; }

    /// Commerce tax is "add on top" unless inclusive. Missing/invalid
    /// config means no added tax row — never fabricate a zero rate.
    public static bool CommerceAddsTaxOnTop(JsonNode? commerce)
    {
        // Any missing or wrongly typed tax, rates or inclusive node means no added tax, and an
        // empty rates array also returns false.
        if (commerce is not JsonObject co || co["tax"] is not JsonObject tax
            || tax["rates"] is not JsonArray rates)
            return false;
        // Only a JSON boolean true counts as inclusive; a string "true" does not.
        var inclusive = tax["inclusive"] is JsonValue iv && iv.TryGetValue<bool>(out var b) && b;
        return rates.Count > 0 && !inclusive;
    }

    /// Single add-on tax rule the basket contract recomputes
    /// `settings.tax_enabled/rate/inclusive` from; null when no rule is
    /// configured or the rule is inactive/inclusive.
    public static AddOnTaxRule? AddOnTaxRuleOf(LocationSettings? s)
    {
        // The rate may be a JSON number or a quoted numeric string, since the quotes are trimmed
        // before parsing. A rate that is non-finite, zero or negative yields no rule.
        if (s is null || s.TaxEnabled != true || s.TaxInclusive == true
            || !(s.TaxRate is JsonValue rv
                 && double.TryParse(rv.ToJsonString().Trim('"'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var rate))
            || !double.IsFinite(rate) || rate <= 0)
            return null;
        // Any value other than "subtotal_plus_service" is normalised to "subtotal".
        return new AddOnTaxRule(rate, s.TaxApplyTo == "subtotal_plus_service"
                ? "subtotal_plus_service" : "subtotal",
            s.TaxLabel?.Trim() ?? "");
    }

    /// Corporate fiscal mode: a stored "credit" or "exclude" is kept;
    /// missing or unknown values fall back to "prepaid".
    public static string CorporateFiscalModeOf(JsonNode? raw)
    {
        // Only a JSON string is considered; numbers and booleans fall through to "prepaid".
        var mode = raw is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>()
            : null;
        return mode is "credit" or "exclude" ? mode : "prepaid";
    }

    /// Configured display texts (menu.display): the allergen disclaimer and
    /// its translations. Blank translations are skipped.
    public static MenuDisplaySettings? MenuDisplayOf(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        // A non-string disclaimer becomes null, while an empty string is kept as it is.
        var disclaimer = o["allergenDisclaimer"] is JsonValue dv
                && dv.GetValueKind() == JsonValueKind.String
            ? dv.GetValue<string>()
            : null;
        Dictionary<string, string>? translations = null;
        if (o["allergenDisclaimerTranslations"] is JsonObject tr)
            foreach (var (code, node) in tr)
                if (node is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                {
                    var value = v.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(value))
                        (translations ??= new(StringComparer.Ordinal))[code] = value;
                }
        return new(disclaimer, translations);
    }

    /// Finite percentages strictly between 0 and 100 (numbers or
    /// numeric strings), rounded, in the configured order.
    public static IReadOnlyList<int> TipPresetsOf(JsonNode? raw)
    {
        if (raw is not JsonArray values) return [];
        var result = new List<int>();
        foreach (var value in values)
        {
            // Accepts a JSON number or a numeric string parsed with the invariant culture;
            // anything else is skipped.
            double? parsed = value is JsonValue jv && jv.TryGetValue(out double number)
                ? number
                : value is JsonValue text && text.TryGetValue(out string? str)
                    && double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var fromText)
                    ? fromText
                    : null;
            // The bounds are exclusive, so 0 and 100 are dropped, and 99.6 rounds to 100 and is
            // still kept.
            if (parsed is not { } finite || !double.IsFinite(finite) || finite <= 0 || finite >= 100) continue;
            // Rounds away from zero, so 12.5 becomes 13 rather than the banker's 12.
            result.Add((int)Math.Round(finite, MidpointRounding.AwayFromZero));
        }
        return result;
    }

    /// Pure assembler (testable via an injected key→body reader).
    /// `staff.FallbackIds` is the INFERENCE-ONLY degrade (OV4.4) for a
    /// missing/malformed userprofile. An owner that CAN read
    /// userprofile is never on that path.
    public static async Task<IReadOnlyList<LocationInfo>?> AssembleAsync(
        string ownerId, Func<string, Task<string?>> read)
    {
        var profileRaw = await read($"users/{ownerId}/userprofile.json").ConfigureAwait(false);
        // A null read result means missing, and the caller distinguishes this null list from an
        // empty one.
        if (profileRaw is null) return null; // no userprofile → the screen shows its own state
        UserProfile? profile;
        try { profile = GarvoraJson.Deserialize<UserProfile>(profileRaw); }
        catch (JsonException) { return null; }
        if (profile is null) return null;
        // Location profiles are read concurrently, and Task.WhenAll keeps the results in
        // userprofile's order.
        return await Task.WhenAll((profile.Locations ?? new()).Select(async kv =>
        {
            var (id, meta) = kv;
            // A missing or malformed location profile still yields a row built from the
            // userprofile metadata.
            var lp = await ReadLocation(ownerId, kv.Key, read).ConfigureAwait(false);
            return Info(id, meta, lp);
        })).ConfigureAwait(false);
    }

    /// Scoped assembler: pure owner retains userprofile's breadth/order.
    /// A resolved member gets the owner list filtered to their allowed ids,
    /// or, without a userprofile, their fallback ids (never resurrecting a
    /// forbidden profile).
    public static async Task<IReadOnlyList<LocationInfo>?> AssembleAsync(
        string ownerId, Func<string, Task<string?>> read, StaffLocationAccess access)
    {
        var owner = await AssembleAsync(ownerId, read).ConfigureAwait(false);
        // An owner gets the full list unchanged, including null when there is no userprofile.
        if (!access.IsStaff) return owner;
        // When the userprofile is readable, fallback ids are never consulted, so a location
        // outside the owner list cannot appear.
        if (owner is not null) return access.Filter(owner, l => l.Id);
        // Ids are de-duplicated case-insensitively, so "a1" and "A1" load only once.
        return await Task.WhenAll(access.FallbackIds.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(async id =>
            {
                var profile = await ReadLocation(ownerId, id, read).ConfigureAwait(false);
                return Info(id, null, profile);
            })).ConfigureAwait(false);
    }

    private static async Task<LocationProfile?> ReadLocation(
        string ownerId, string id, Func<string, Task<string?>> read)
    {
        var raw = await read($"users/{ownerId}/locations/{id}/profile.location.json").ConfigureAwait(false);
        if (raw is null) return null; // degraded: no profile → defaults
        try { return GarvoraJson.Deserialize<LocationProfile>(raw); }
        catch (JsonException) { return null; }
    }

    private static LocationInfo Info(string id, UserProfileLocation? meta, LocationProfile? lp)
    {
        // Degraded row: default currency "GEL", "prepaid" fiscal mode, and no tips, tax or dual
        // pricing.
        if (lp is null)
            return new LocationInfo(id, meta?.Name ?? meta?.DomainName ?? id,
                (meta?.DomainName ?? id).ToUpperInvariant(), "GEL", null, null, false, null, null,
                0, false, null, null, "prepaid", null, null);
        var s = lp.Settings;
        var enabled = s?.DualPricingEnabled == true;
        var configured = s?.DualPricingPercent;
        // The percent is used only when dual pricing is enabled and the value is positive and
        // finite; otherwise it is 0.
        var percent = enabled && configured is > 0 and var n && double.IsFinite(n)
            ? n
            : 0;
        return new LocationInfo(
            id,
            lp.Name ?? lp.DomainName ?? meta?.Name ?? meta?.DomainName ?? id,
            (lp.DomainName ?? meta?.DomainName ?? id).ToUpperInvariant(),
            s?.Currency ?? "GEL",
            s?.Country, s?.BusinessType,
            s?.GuestOrdersBeforeAcceptance == true,
            s?.Payments?.HasEnabledOnlineProvider() ?? false,
            TipPresetsOf(s?.SuggestedTipPercentages),
            percent,
            CommerceAddsTaxOnTop(s?.Commerce),
            AddOnTaxRuleOf(s),
            PointRules: PointSchedule.RulesOf(s, lp.Timezone, Garvora.Core.Config.SessionBrand.Shared.Current.Domain),
            CorporateFiscal: CorporateFiscalModeOf(s?.CorporateFiscal),
            OrderTypes: PosOrderTypes.ReadOrderTypes(s?.PosOrderTypes),
            MenuDisplay: MenuDisplayOf(s?.MenuDisplay),
            Language: s?.DefaultLanguage,
            GuestOrderAcceptance: s?.UnknownFields?.TryGetValue("guestOrderAcceptance", out var g) == true && g.ValueKind == JsonValueKind.Object ? g.GetRawText() : null);
    }

    /// Fetch through IS3Storing — holds no cached connection and uses no
    /// AWS types; a failed read counts as missing.
    public async Task<IReadOnlyList<LocationInfo>> FetchAsync(CancellationToken ct = default)
    {
        var owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        var bucket = _sessions.Brand.DataBucket;
        var access = _staffScope is null
            ? StaffLocationAccess.Owner
            : await _staffScope.ResolveAsync(ct).ConfigureAwait(false);
        // Every failed key read, apart from cancellation, becomes null, so storage errors degrade
        // rows instead of failing the whole fetch.
        IReadOnlyList<LocationInfo>? maybe = await AssembleAsync(owner,
                async key =>
                {
                    try { return await _storage.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false); }
                    catch (Exception e) when (e is not OperationCanceledException) { return null; }
                },
                access).ConfigureAwait(false);
        // At this point a missing userprofile is reported as an empty list.
        return maybe ?? Array.Empty<LocationInfo>();
    }

    /// Synchronous cache-only companion for first paint. It never waits
    /// for S3 and never treats "not cached yet" as "no locations".
    /// The screen keeps its loading state until FetchAsync's authoritative
    /// result arrives.
    public async Task<IReadOnlyList<LocationInfo>?> PeekAsync(CancellationToken ct = default)
    {
        // Null from this method means "not known yet" and must not be treated as an empty list.
        string owner;
        StaffLocationAccess? access;
        try
        {
            owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
            access = _staffScope is null
                ? StaffLocationAccess.Owner
                : await _staffScope.PeekAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
        // Account metadata still loading: not cached, not empty.
        if (access is null) return null;
        var bucket = _sessions.Brand.DataBucket;
        // Reads come from the cache only; an uncached userprofile returns null rather than an
        // empty list.
        return await AssembleAsync(owner,
                key => Task.FromResult(_storage.PeekText(bucket, key)),
                access)
            .ConfigureAwait(false);
    }

    /// Pure post-fetch classifier: meta versus an assembled list.
    public StaffLocationsEmpty EmptyReason(int count) =>
        StaffLocationScopes.EmptyReason(_staffScope, count);
}
