using Garvora.Sync;

namespace Garvora.Pos.Offline;

/// <summary>Decides who may restore, upload and remove the device journal. Two concurrent signed-in
/// users on the same tenant must not redeem each other's queued orders.</summary>
public static class JournalAccess
{
    /// <summary>
    /// Declaration order matters: MayView compares with &lt;=, so Own and Legacy must stay first.
    /// </summary>
    public enum Relation
    {
        Own,
        Legacy,
        SameAccountOtherPerson,
        OtherAccount,
    }

    public static Relation RelationOf(QueueActor? record, QueueActor? current)
    {
        if (record is null)
        {
            // A record without an actor counts as legacy even when nobody is signed in, and is
            // checked before the current actor.
            return Relation.Legacy;
        }
        if (current is null)
        {
            // Nobody signed in can act on no bound row.
            return Relation.OtherAccount;
        }
        if (record.SamePerson(current))
        {
            return Relation.Own;
        }
        // Same tenant but a different Sub; this is the only relation delegation can unlock.
        return record.SameAccount(current) ? Relation.SameAccountOtherPerson : Relation.OtherAccount;
    }

    /// <summary>Own rows and legacy rows without an actor may be viewed.</summary>
    public static bool MayView(PendingOrder order, QueueActor? current) => RelationOf(order.Actor, current) <= Relation.Legacy;

    /// <summary>Uploading and redeeming own and legacy rows needs no new grant; another person's row
    /// needs an explicit local delegation.</summary>
    public static bool MayTransport(PendingOrder order, QueueActor? current, bool delegated = false) =>
        RelationOf(order.Actor, current) switch
        {
            Relation.Own or Relation.Legacy => true,
            Relation.SameAccountOtherPerson => delegated && !string.IsNullOrEmpty(order.Actor?.Grant),
            _ => false,
        };
}
