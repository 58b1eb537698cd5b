namespace Garvora.Business.Menu;

using System.Text.Json.Nodes;
using Garvora.Business.Data;

/// <summary>A membership change that did not land. Offline = the canon could not
/// be read; otherwise the write was refused.</summary>
public sealed class MembershipWriteException(string message, bool offline = false,
    Exception? inner = null) : IOException(message, inner)
{
    public bool Offline { get; } = offline;
}

/// <summary>The shared pipeline. Read the canon HERE, never a cached scan.</summary>
public static class MembershipWriter
{
    public static async Task<(IReadOnlyDictionary<string, double> Merged,
        IReadOnlyDictionary<string, double?> Patch)> WriteAsync(IMembershipApi api,
        string itemId, string? categoryId, string locationId, bool member,
        double? restorePrice, CancellationToken ct = default)
    {
        EditableDish canon;
        // Any load failure counts as offline. Cancellation propagates unwrapped.
        try { canon = await api.LoadDishAsync(itemId, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException)
        { throw new MembershipWriteException("canon unreadable", offline: true, inner: e); }
        if (canon.CanonUnknown) throw new MembershipWriteException("canon unknown", offline: true);
        var patch = MenuMembership.Patch(locationId, member, canon.Price, restorePrice);
        // Already in the requested state, so nothing is written and the canon map is returned as
        // merged.
        if (MenuMembership.Satisfied(canon.LocationPrices, locationId, member))
            return (canon.LocationPrices, patch);
        var merged = MenuMembership.Merge(canon.LocationPrices, patch);
        var updates = MenuMembership.UpdatesOf(merged);
        // An explicit categoryId takes precedence over the one stored on the dish.
        var cat = categoryId ?? canon.CategoryId;
        // Without a raw record, the full item is rebuilt from the canon with the updates merged
        // in. Otherwise only the delta is sent.
        bool delivered = canon.Raw == null
            ? await api.WriteFullAsync(cat, itemId,
                MenuQuick.MergeUpdates(DishCodec.ToMenuItemJson(canon, api.NowIso(), canon), updates), ct).ConfigureAwait(false)
            : await api.WriteDeltaAsync(cat, itemId, updates, ct).ConfigureAwait(false);
        if (!delivered) throw new MembershipWriteException("write refused");
        return (merged, patch);
    }

    /// <summary>Did the record land? Satisfied AND, when the snapshot names a
    /// locations set for this location, present-there == member. Null = unknown
    /// (the canon was not readable): the caller says so, never invents a verdict.</summary>
    public static async Task<bool?> LandedAsync(IMembershipApi api, string itemId,
        string locationId, bool member, CancellationToken ct = default)
    {
        try
        {
            var canon = await api.LoadDishAsync(itemId, ct).ConfigureAwait(false);
            // Without the raw record the locations set cannot be checked, so the verdict is
            // unknown.
            if (canon.Raw == null || canon.CanonUnknown) return null;
            // Non-string entries are dropped rather than failing the check.
            var locations = (canon.Raw["locations"] as JsonArray)?
                .Select(Wire.Str).OfType<string>().ToList();
            return MenuMembership.Landed(canon.LocationPrices, locations, locationId, member);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }
}
