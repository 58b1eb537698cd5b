/*
 * Classifies an incoming sequence entry against the entries already seen as a replay, an operation
 * conflict, a fork or new.
 */
namespace Garvora.Sync.Autonomy;

/// <summary>One observed POS sequence entry (LX-421 §G.4).</summary>
public sealed record SeqEntry(long DeviceEpoch, string Jkt, long Seq, string OperationId, string EnvelopeHash);

/// <summary>The per-(device epoch, key) sequence decision.</summary>
public static class SeqClass
{
    public const string New = "new", Replay = "replay", OpConflict = "op_conflict", Fork = "fork";

    public static string Classify(IReadOnlyList<SeqEntry> seen, SeqEntry incoming)
    {
        // A matching operation id decides first: the same envelope hash is a replay, a different
        // one is a conflict. This holds even when the sequence slot differs.
        foreach (var s in seen)
            if (s.OperationId == incoming.OperationId)
                return s.EnvelopeHash == incoming.EnvelopeHash ? Replay : OpConflict;
        // A different operation in an occupied (epoch, key, seq) slot is a fork.
        foreach (var s in seen)
            if (s.DeviceEpoch == incoming.DeviceEpoch && s.Jkt == incoming.Jkt && s.Seq == incoming.Seq) return Fork;
        return New;
    }
}
