namespace Garvora.UiPersonalization;

/// One unsent patch (spec §7.2). Holds no sent/failed vocabulary — the transport
/// resolves in flight (DeviceQueue).
public sealed record PendingPatch(
    string IdentityKey, string Document, string MutationId, string PatchJson, string QueuedAt);

/// Spec §7.5–7.6 device-queue pure helpers.
public static class DeviceQueue
{
    /// Entries this session may send: exactly those under the session's own identity
    /// key. Anonymous sessions send NOTHING.
    public static IReadOnlyList<PendingPatch> PendingToSend(
        IEnumerable<PendingPatch> pending, PrefIdentity? current)
    {
        // No session or an anonymous session gets an empty list, even when anonymous entries are
        // queued.
        if (current is null || current.IsAnonymous) return Array.Empty<PendingPatch>();
        // The key omits the device id, so entries from any device under the same identity match.
        var key = PrefKeys.IdentityKey(current);
        // The copy keeps the input order and is not changed by later edits to the source.
        return pending.Where(p => p.IdentityKey == key).ToList();
    }

    /// Settle a sent entry. Only SAVED drops; every other class (including
    /// RETRY/DENIED/INVALID) leaves it queued.
    public static IReadOnlyList<PendingPatch> Settle(
        IEnumerable<PendingPatch> pending, string mutationId, ResponseClass cls)
        => cls == ResponseClass.Saved
            ? pending.Where(p => p.MutationId != mutationId).ToList()
            : pending.ToList();

    /// §7.6 response → class. 400/404/413/422/428 Invalid; anything unlisted
    /// (5xx/transport) RETRY.
    public static ResponseClass Classify(int status) => status switch
    {
        200 or 201 => ResponseClass.Saved,
        412 => ResponseClass.Rebase,
        409 => ResponseClass.Conflict,
        401 or 403 => ResponseClass.Denied,
        400 or 404 or 413 or 422 or 428 => ResponseClass.Invalid,
        _ => ResponseClass.Retry,
    };
}
