/*
 * Recount task record; equality ignores CreatedBySub and Title and compares ProductIds in order.
 */
namespace Garvora.Tsd.Stocktake;

public sealed record RecountTask(string Id, string Status, string TakenBySub, string CreatedBySub,
    IReadOnlyList<string> ProductIds, string Title)
{
    public bool Equals(RecountTask? o) =>
        o is not null && Id == o.Id && Status == o.Status && TakenBySub == o.TakenBySub
        && ProductIds.SequenceEqual(o.ProductIds);

    /// <summary>
    /// Hashes only fields that equality compares, so equal tasks share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Status);
}
