using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using Garvora.Core.Staff;

namespace Garvora.Business.Locations;

/// <summary>Editable dispatch settings: retry count, retry interval in seconds and wait in minutes.</summary>
public sealed record DispatchSettingsDraft(
    int? MaxRetries = null,
    int? RetrySec = null,
    int? WaitMin = null);

/// <summary>Owner locations: the owner profile's location refs assembled into per-location rows (name, slug,
/// currency, timezone, active, domain, business type), each read from its location profile. Saving
/// edits the location profile through the <c>update</c> signal.</summary>
public sealed class LocationsRepository
{
    private readonly BusinessEnv _env;

    /// <summary>Resolves a staff member's assigned-location scope; owner/legacy paths stay unfiltered.</summary>
    private readonly IStaffLocationScope? _scope;

    public LocationsRepository(BusinessEnv env, IStaffLocationScope? scope = null)
    {
        _env = env;
        _scope = scope;
    }
    public static string ProfileKey(string sub) => $"users/{sub}/userprofile.json";
    public static string LocProfileKey(string sub, string id) => $"users/{sub}/locations/{id}/profile.location.json";

    /// <summary>Cache-then-network emission of the business's locations. Cache serves the per-location rows from
    /// the local bucket; the network re-reads the owner profile's location refs and each location's profile.
    /// A network failure emits a <see cref="ReadSource.Cache"/> snapshot carrying the failure: the cached rows
    /// when there were any, otherwise an empty list.</summary>
    public async Task LoadLocationsAsync(Action<Snapshot<IReadOnlyList<LocationInfo>>> emit, CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        StaffLocationAccess? access;
        try { access = _scope is null ? StaffLocationAccess.Owner : await _scope.PeekAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { access = null; }
        // Cached rows are built only when the scope could be peeked without fetching; if peeking
        // throws, no cache snapshot is emitted and the network result is the first emission.
        var cached = access is null ? null
            : await AssembleScoped(sub, k => Task.FromResult(_env.Storage.PeekText(_env.DataBucket, k)), access).ConfigureAwait(false);
        if (cached is not null) emit(new Snapshot<IReadOnlyList<LocationInfo>>(cached, ReadSource.Cache, null));
        try
        {
            var resolved = _scope is null ? StaffLocationAccess.Owner : await _scope.ResolveAsync(ct).ConfigureAwait(false);
            var rows = await AssembleScoped(sub, async k =>
                    { try { return await _env.ReadOrNullAsync(k, ct).ConfigureAwait(false); }
                      catch (Exception ex) when (ex is not OperationCanceledException && k != ProfileKey(sub)) { return null; } },
                resolved).ConfigureAwait(false);
            // A null result here means the owner profile read returned nothing, which is emitted
            // as an empty network list, not as a failure.
            emit(new Snapshot<IReadOnlyList<LocationInfo>>(rows ?? Array.Empty<LocationInfo>(), ReadSource.Network, null));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { emit(new Snapshot<IReadOnlyList<LocationInfo>>(cached ?? Array.Empty<LocationInfo>(), ReadSource.Cache, StorageReadFailures.Classify(ex))); }
    }

    /// <summary>Staff assigned-location filter. Non-staff sessions get the unfiltered rows. For staff, the
    /// assembled rows are filtered to the assigned locations; when the rows can't be assembled, falls back to
    /// reading each assigned location's profile concurrently. Those rows have no ref metadata and no owner
    /// business type, so a location without a readable profile gets <see cref="Info"/>'s defaults.</summary>
    internal static async Task<IReadOnlyList<LocationInfo>?> AssembleScoped(
        string sub, Func<string, Task<string?>> read, StaffLocationAccess access)
    {
        // Non-staff sessions let Assemble exceptions propagate; only the staff path swallows them
        // and falls back.
        if (!access.IsStaff) return await Assemble(sub, read).ConfigureAwait(false);
        IReadOnlyList<LocationInfo>? all;
        try { all = await Assemble(sub, read).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { all = null; }
        if (all is not null)
            return access.Filter(all, l => l.Id);
        // Duplicate assigned ids differing only in case are collapsed so each location is read and
        // listed once.
        var ids = access.FallbackIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count == 0) return Array.Empty<LocationInfo>();
        var profiles = await Task.WhenAll(ids.Select(id => read(LocProfileKey(sub, id)))).ConfigureAwait(false);
        // Fallback rows pass an empty ref and a null business type, so a missing profile yields
        // name and slug equal to the id, currency "GEL" and active true.
        return ids.Select((id, i) => Info(id, new JsonObject(), BusinessEnv.ParseObject(profiles[i]), null)).ToList();
    }

    /// <summary>Why a just-assembled set of <paramref name="count"/> locations is empty for the current scope.</summary>
    public StaffLocationsEmpty EmptyReason(int count) => StaffLocationScopes.EmptyReason(_scope, count);

    /// <summary>Assembles the location rows from the owner profile and each referenced location profile.</summary>
    private static async Task<IReadOnlyList<LocationInfo>?> Assemble(string sub, Func<string, Task<string?>> read)
    {
        var profile = BusinessEnv.ParseObject(await read(ProfileKey(sub)).ConfigureAwait(false));
        // Returning null rather than an empty list lets callers tell "profile not readable" from
        // "owner has no locations"; AssembleScoped relies on this to switch staff to the fallback
        // path.
        if (profile is null) return null; // cache/read miss: distinct from "no locations created"
        var userBt = Wire.Str(profile, "businessType");
        var refs = profile["locations"] as JsonObject;
        if (refs is null) return Array.Empty<LocationInfo>();
        // Refs whose value is not a JSON object are skipped, so they produce no row at all rather
        // than a default one.
        var entries = refs.Where(kv => kv.Value is JsonObject).Select(kv => (Id: kv.Key, Meta: (JsonObject)kv.Value!)).ToList();
        // Profiles are read concurrently; Task.WhenAll keeps result order equal to entries order,
        // which the indexed Select below depends on.
        var profiles = await Task.WhenAll(entries.Select(e => read(LocProfileKey(sub, e.Id)))).ConfigureAwait(false);
        return entries.Select((e, i) => Info(e.Id, e.Meta, BusinessEnv.ParseObject(profiles[i]), userBt)).ToList();
    }

    /// <summary>The location row: identity + status from the ref, overridden by the location profile's name,
    /// domain, currency, timezone and active flag when present.</summary>
    internal static LocationInfo Info(string id, JsonObject meta, JsonObject? lp, string? userBusinessType)
    {
        var metaName = Wire.Str(meta, "name");
        var metaDomain = Wire.Str(meta, "domainName");
        var metaActive = Wire.BoolN(meta, "active") ?? true;
        // Without a location profile the row uses ref data only: name falls back name, then
        // domain, then id; the code is the upper-cased domain or id, e.g. domain "cafe-1" gives
        // "CAFE-1".
        if (lp is null) return new LocationInfo(id, metaName ?? metaDomain ?? id, (metaDomain ?? id).ToUpperInvariant(), "GEL", null, metaActive, metaDomain, userBusinessType);
        var settings = lp["settings"] as JsonObject;
        var slug = Wire.Str(lp, "domainName") ?? metaDomain;
        // Name precedence: profile name, profile domainName, ref name, ref domainName, then the
        // id.
        var name = Wire.Str(lp, "name") ?? Wire.Str(lp, "domainName") ?? metaName ?? metaDomain ?? id;
        var currency = settings is not null ? Wire.Str(settings, "currency") : null; currency ??= "GEL";
        // A top-level timezone wins over settings.timezone; there is no default, so timezone may
        // stay null.
        var timezone = Wire.Str(lp, "timezone") ?? (settings is not null ? Wire.Str(settings, "timezone") : null);
        // The profile's active flag overrides the ref's, which itself defaults to true when
        // absent.
        var active = Wire.BoolN(lp, "active") ?? metaActive;
        var sub = slug;
        // Business type precedence: the location's own settings.businessType overrides the owner profile's.
        var businessType = settings is not null ? Wire.Str(settings, "businessType") : null;
        businessType ??= userBusinessType;
        return new LocationInfo(id, name, (slug ?? id).ToUpperInvariant(), currency, timezone, active, sub, businessType);
    }

    /// <summary>Cache-then-network emission of one location's editable profile (the form's baseline); rethrows
    /// on a cache miss with the network down.</summary>
    public async Task LoadProfileRawAsync(string id, Action<Snapshot<JsonObject>> emit, CancellationToken ct = default)
    {
        var key = LocProfileKey(await _env.OwnerIdAsync(ct).ConfigureAwait(false), id);
        var cached = BusinessEnv.ParseObject(_env.Storage.PeekText(_env.DataBucket, key));
        if (cached is not null) emit(new Snapshot<JsonObject>(cached, ReadSource.Cache, null));
        // A network miss emits an empty object, not the cached one, so the form baseline reflects
        // that the profile no longer exists.
        try { emit(new Snapshot<JsonObject>(BusinessEnv.ParseObject(await _env.ReadOrNullAsync(key, ct).ConfigureAwait(false)) ?? new JsonObject(), ReadSource.Network, null)); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { if (cached is null) throw; emit(new Snapshot<JsonObject>(cached, ReadSource.Cache, StorageReadFailures.Classify(ex))); }
    }

    /// <summary>Saves top-level <paramref name="updates"/> (name, active, settings…) to the location profile via
    /// the standard <c>update</c> signal, stamping <c>updatedAt</c>. Returns the worker's result.</summary>
    public async Task<SignalResult> SaveLocationAsync(string id, JsonObject updates, CancellationToken ct = default)
    {
        var owner = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Copied so adding updatedAt does not modify the caller's object.
        var body = Wire.CloneObj(updates);
        body["updatedAt"] = _env.NowIso();
        return await _env.SignalAsync(LocProfileKey(owner, id), "update", body, "location.update", "location:" + id, id, ct).ConfigureAwait(false);
    }

    /// <summary>Creates a location under the owner by signalling its new profile as <c>location.create</c>.
    /// Returns the worker's result plus the generated id.</summary>
    public async Task<(string Id, SignalResult Result)> CreateLocationAsync(
        string name, string currency, string country, CancellationToken ct = default)
    {
        var owner = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var id = NewLocationId();
        var now = _env.NowIso();
        var body = NewLocationProfile(id, name, owner, currency, country, now);
        // Creation goes through the same "update" signal as edits; only the event name differs,
        // with "location:{id}" as the key.
        var result = await _env.SignalAsync(LocProfileKey(owner, id), "update", body, "location.create", "location:" + id, id, ct).ConfigureAwait(false);
        return (id, result);
    }

    /// <summary>The initial profile of a new location: active, public menu enabled, default language "ka".</summary>
    internal static JsonObject NewLocationProfile(string id, string name, string owner, string currency, string country, string now) => new()
    {
        ["id"] = id,
        ["name"] = name,
        ["owner"] = owner,
        ["status"] = "active",
        ["active"] = true,
        ["settings"] = new JsonObject
        {
            ["publicMenuEnabled"] = true,
            ["defaultLanguage"] = "ka",
            ["currency"] = currency,
            ["country"] = country,
        },
        ["createdAt"] = now,
        ["updatedAt"] = now,
    };

    /// <summary>Soft-archives a location: <c>update</c> sets <c>status=archived</c> and <c>active=false</c>;
    /// data is preserved.</summary>
    public Task<SignalResult> ArchiveLocationAsync(string id, CancellationToken ct = default) =>
        SaveLocationAsync(id, new JsonObject { ["status"] = "archived", ["active"] = false }, ct);

    /// <summary>Restores an archived location (<c>status=active</c>, <c>active=true</c>).</summary>
    public Task<SignalResult> RestoreLocationAsync(string id, CancellationToken ct = default) =>
        SaveLocationAsync(id, new JsonObject { ["status"] = "active", ["active"] = true }, ct);

    /// <summary>Connects a payment provider for one location by posting the provider fields and mode to the
    /// admin payments endpoint with the signed-in session's token.</summary>
    public async Task ConnectPaymentAsync(
        string locationId,
        string provider,
        IReadOnlyDictionary<string, string> fields,
        string mode,
        CancellationToken ct = default)
    {
        var owner = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var payload = new JsonObject
        {
            ["userId"] = owner,
            ["locationId"] = locationId,
            ["provider"] = provider,
            ["mode"] = mode,
            ["fields"] = Wire.MapJson(fields),
        };
        // The token is fetched after the payload is built, just before posting; an expired session
        // surfaces from this call, not from payload construction.
        await _env.Transport.PostJsonAsync(
            _env.Brand.ApiBase + "/admin/payments/connect",
            payload.ToJsonString(),
            await _env.Sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false),
            ct).ConfigureAwait(false);
    }

    /// <summary>Disconnects a location's payment provider through the admin payments endpoint.</summary>
    public async Task DisconnectPaymentAsync(string locationId, string provider, CancellationToken ct = default)
    {
        var owner = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var payload = new JsonObject
        {
            ["userId"] = owner,
            ["locationId"] = locationId,
            ["provider"] = provider,
        };
        await _env.Transport.PostJsonAsync(
            _env.Brand.ApiBase + "/admin/payments/disconnect",
            payload.ToJsonString(),
            await _env.Sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false),
            ct).ConfigureAwait(false);
    }

    /// <summary>A new location's id: 12 random lowercase alphanumerics (36^12 ≈ 4.7e18), long enough that
    /// <c>location:{id}</c> collisions are effectively impossible.</summary>
    public static string NewLocationId()
    {
        const string Chars = "0123456789abcdefghijklmnopqrstuvwxyz";
        // Each character comes from RandomNumberGenerator.GetInt32, which is uniform over the 36
        // symbols without modulo bias.
        return string.Create(12, 0, static (span, _) =>
        {
            for (var i = 0; i < span.Length; i++) span[i] = Chars[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Chars.Length)];
        });
    }
}
