using System.Threading.Tasks;
using Garvora.Core.Session;
using Garvora.Sync;

namespace Garvora.Pos.Offline;

/// <summary>The person and grant bound to one journal record.</summary>
public sealed record QueueActor(string Cloud, string Brand, string OwnerId, string Sub, string? RoleId = null, string? Grant = null)
{
    /// <summary>The same signed-in person, still on the same account.</summary>
    public bool SamePerson(QueueActor other) => SameAccount(other) && Sub == other.Sub;

    /// <summary>The same tenant account; the same person only when <see cref="Sub"/> also matches.</summary>
    public bool SameAccount(QueueActor other) => Cloud == other.Cloud && Brand == other.Brand && OwnerId == other.OwnerId;

    /// <summary>
    /// Carries the bound grant along unchanged, so a delegated upload still produces the grant
    /// recorded when the order was queued.
    /// </summary>
    public CommandActor ToCommandActor() => new(Cloud, Brand, OwnerId, Sub, RoleId, Grant);
}

public static class QueueActors
{
    /// <summary>A complete actor or none; a partial one could later upload under an accidental empty account.</summary>
    public static QueueActor? Of(string? cloud, string? brand, string? ownerId, string? sub, string? roleId, string? grant)
        => string.IsNullOrEmpty(cloud) || string.IsNullOrEmpty(brand) || string.IsNullOrEmpty(ownerId) || string.IsNullOrEmpty(sub)
            ? null : new(cloud, brand, ownerId, sub, string.IsNullOrEmpty(roleId) ? null : roleId, string.IsNullOrEmpty(grant) ? null : grant);

    /// <summary>
    /// No completeness check here, unlike Of; empty fields in the command actor pass straight
    /// through.
    /// </summary>
    public static QueueActor? From(CommandActor? a) => a is null ? null : new(a.Cloud, a.Brand, a.OwnerId, a.Sub, a.RoleId, a.Grant);

    public static async ValueTask<QueueActor?> CurrentAsync(ISessionProviding? sessions, string? grant = null)
    {
        // A missing session yields no actor, which access checks treat as another account.
        var a = await SyncRuntime.ActorAsync(sessions).ConfigureAwait(false);
        // Any grant the session carried is replaced; an empty or absent argument clears it to
        // null.
        return a is null ? null : From(a)! with { Grant = string.IsNullOrEmpty(grant) ? null : grant };
    }
}
