using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>How a command's recorded actor relates to the current actor. Scopes
/// account-wide command views and transport. <see cref="Legacy"/>: predates attribution,
/// treated as this account's own work.</summary>
public static class ActorAccess
{
    /// <summary>How a record's recorded actor relates to the current actor.</summary>
    public enum Relation
    {
        /// <summary>The actor is the current person.</summary>
        Own,
        /// <summary>The actor has no attribution (written before attribution existed).</summary>
        Legacy,
        /// <summary>Same account, different person — an adoptable substitution candidate,
        /// never transported automatically.</summary>
        SameAccountOtherPerson,
        /// <summary>A different account on the same device — never shown or transported.</summary>
        OtherAccount,
    }

    /// <summary>Classifies <paramref name="record"/>'s actor against <paramref name="current"/>.</summary>
    public static Relation RelationOf(CommandActor? record, CommandActor? current)
    {
        // An unattributed record counts as this account's own legacy work, even with no current
        // actor.
        if (record == null) return Relation.Legacy;
        // With no current actor every attributed record is foreign.
        if (current == null) return Relation.OtherAccount;
        // Person is checked before account, so the same person is Own rather than a same-account
        // other.
        if (record.SamePerson(current)) return Relation.Own;
        if (record.SameAccount(current)) return Relation.SameAccountOtherPerson;
        return Relation.OtherAccount;
    }

    /// <summary>The account-wide command views (<c>Unfinished</c> and the uncertain listing): the current
    /// person's own commands, this account's legacy records, and same-account
    /// v2 (responder-signature) commands. Never another account's records.</summary>
    public static bool MayView(CommandRecord record, CommandActor? current) =>
        RelationOf(record.Actor, current) switch
        {
            Relation.Own or Relation.Legacy => true,
            Relation.SameAccountOtherPerson => V2Wire.LooksLike(record.EnvelopeJson),
            _ => false,
        };

    /// <summary>Transport admission: everything <see cref="MayView"/> implies,
    /// plus a substitution record on a delegated route that carries settlement authority.</summary>
    public static bool MayTransport(CommandRecord record, CommandActor? current, SyncPolicy policy) =>
        RelationOf(record.Actor, current) switch
        {
            Relation.Own or Relation.Legacy => true,
            Relation.SameAccountOtherPerson => V2Wire.LooksLike(record.EnvelopeJson)
                || (policy.Delegates(record.Route) && !string.IsNullOrEmpty(record.Actor?.Grant)),
            _ => false,
        };
}
