using Garvora.Auth.Orders;
using Garvora.Core.Staff;
using Garvora.Core.Cache;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.Delivery.Lifecycle;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Courier.Core;

/// <summary>Customer-locations read model. It combines the location list from
/// <c>users/{userId}/userprofile.json</c> with each location's
/// <c>profile.location.json</c>: coordinates, phone, address, timezone,
/// currency, the guest flag and the delivery settings. Staff access can
/// restrict the result to their own locations.</summary>
public sealed class LocationsRepository
{
    private readonly IS3Storing _s3;
    private readonly ICourierAccount _account;
    private readonly IStaffLocationScope? _scope;

    public LocationsRepository(IS3Storing s3, ICourierAccount account, IStaffLocationScope? scope = null)
    {
        _s3 = s3;
        _account = account;
        _scope = scope;
    }

    /// <summary>Assemble the read model from <c>{userId}</c>'s profile and
    /// each location's profile file. The location files are read in
    /// parallel. When a location's profile read fails, the location keeps
    /// its user-profile metadata. Returns null when the user profile is
    /// missing or cannot be parsed.</summary>
    internal static async Task<IReadOnlyList<LocationInfo>?> AssembleAsync(
        string userId, Func<string, Task<string?>> read)
    {
        // A missing profile ends the assembly early, before any location file is read.
        var raw = await read($"users/{userId}/userprofile.json").ConfigureAwait(false);
        if (raw is null) return null;
        UserProfile profile;
        try { profile = UserProfile.Parse(raw); }
        catch (JsonException) { return null; }
        // All location reads start together; the result keeps the profile's location order, not
        // completion order.
        var infos = await Task.WhenAll(
            profile.Locations
                .Select(async kv =>
                {
                    var (id, meta) = kv;
                    // A failed or unparsable location file gives null here, and Info then falls
                    // back to the profile metadata.
                    return Info(id, meta, await ReadLocation(userId, id, read).ConfigureAwait(false));
                })).ConfigureAwait(false);
        return infos;
    }

    /// <summary>The staff-scoped variant. Non-staff callers get the full
    /// assembly. Staff get the assembly filtered by location id. When the user
    /// profile is missing, staff get only their declared fallback locations,
    /// de-duplicated case-insensitively.</summary>
    internal static async Task<IReadOnlyList<LocationInfo>?> AssembleAsync(
        string userId, Func<string, Task<string?>> read, StaffLocationAccess access)
    {
        var infos = await AssembleAsync(userId, read).ConfigureAwait(false);
        // Non-staff callers get the unfiltered result, including null.
        if (!access.IsStaff) return infos;
        // The filter applies only when the profile was read; staff fallback ids are not used then.
        if (infos is not null) return access.Filter(infos, l => l.Id);
        // Without a profile, fallback ids are read directly; "A1" and "a1" yield a single entry,
        // with the first spelling kept.
        var files = await Task.WhenAll(
            access.FallbackIds.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(async id => Info(id, null,
                    await ReadLocation(userId, id, read).ConfigureAwait(false)))).ConfigureAwait(false);
        return files;
    }

    private static async Task<LocationProfile?> ReadLocation(
        string userId, string id, Func<string, Task<string?>> read)
    {
        var loc = await read($"users/{userId}/locations/{id}/profile.location.json").ConfigureAwait(false);
        if (loc is null) return null;
        try { return LocationProfile.Parse(loc); }
        catch (JsonException) { return null; }
    }

    private static LocationInfo Info(string id, UserProfileLocation? meta, LocationProfile? lp)
    {
        // Without a location file the defaults apply: "GEL" currency, no coordinates, and a
        // five-minute wait.
        if (lp is null)
            return new LocationInfo(
                Id: id,
                DisplayName: meta?.Name ?? meta?.DomainName ?? id,
                S3Prefix: (meta?.DomainName ?? id).ToUpperInvariant(),
                Currency: "GEL",
                null,
                null,
                GuestOrdersBeforeAcceptance: false,
                Timezone: null,
                Phone: null,
                Address: null,
                UnavailableWaitMin: 5,
                AutoDispatchRetry: null);
        // A zero coordinate is treated as unset, so a point exactly on the equator or the meridian
        // reads as absent.
        double? latitude = lp.Latitude is { } lat && lat != 0 ? lat : null;
        double? longitude = lp.Longitude is { } lon && lon != 0 ? lon : null;
        // Names fall back from the location file to the profile metadata to the id itself, so Name
        // is never null.
        return new LocationInfo(
            Id: id,
            DisplayName: lp.Name ?? lp.DomainName ?? meta?.Name ?? meta?.DomainName ?? id,
            S3Prefix: (lp.DomainName ?? meta?.DomainName ?? id).ToUpperInvariant(),
            Currency: lp.Settings?.Currency ?? "GEL",
            latitude,
            longitude,
            GuestOrdersBeforeAcceptance:
                CourierModels.ReadGuestOrdersBeforeAcceptance(lp.Settings?.GuestOrdersBeforeAcceptance),
            Timezone: CourierModels.ReadLocationTimezone(lp),
            Phone: CourierModels.ReadProfileString(lp.Phone),
            Address: CourierModels.ReadProfileString(lp.Address),
            UnavailableWaitMin: CourierModels.ReadUnavailableWaitMin(lp.Settings),
            AutoDispatchRetry: CourierModels.ReadAutoDispatchRetry(lp.Settings));
    }

    /// <summary>Fetch the customer-locations read model from the brand's data
    /// bucket. A failed file read counts as a missing file. Failing to
    /// resolve the account or the access scope, or a missing user profile,
    /// gives [].</summary>
    public async Task<IReadOnlyList<LocationInfo>> FetchUserLocationsAsync(
        CancellationToken ct = default)
    {
        string userId;
        string bucket;
        StaffLocationAccess access;
        // Account and scope failures give an empty list, while cancellation still propagates.
        try
        {
            userId = await _account.OwnerIdAsync(ct).ConfigureAwait(false);
            var brand = await _account.BrandAsync(ct).ConfigureAwait(false);
            bucket = brand.DataBucket;
            access = _scope is null ? StaffLocationAccess.Owner
                : await _scope.ResolveAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return []; }
        // The reader turns any failure except cancellation into null, so one bad file never fails
        // the whole list.
        return await AssembleAsync(userId,
            async key =>
            {
                try { return await _s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException) { return null; }
            }, access)
            .ConfigureAwait(false) ?? [];
    }

    /// <summary>Peek-only sibling that reads only stored copies, with no
    /// network call. Returns null when the access scope or the data is not
    /// available, or on any failure.</summary>
    public async Task<IReadOnlyList<LocationInfo>?> PeekUserLocationsAsync(
        CancellationToken ct = default)
    {
        try
        {
            var userId = await _account.OwnerIdAsync(ct).ConfigureAwait(false);
            var brand = await _account.BrandAsync(ct).ConfigureAwait(false);
            var bucket = brand.DataBucket;
            var access = _scope is null ? StaffLocationAccess.Owner
                : await _scope.PeekAsync(ct).ConfigureAwait(false);
            // A scope that cannot be peeked means the access is unknown, so null is returned
            // instead of guessing owner access.
            return access is null ? null
                : await AssembleAsync(userId,
                    key => Task.FromResult<string?>(_s3.PeekText(bucket, key)), access)
                    .ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }
}
