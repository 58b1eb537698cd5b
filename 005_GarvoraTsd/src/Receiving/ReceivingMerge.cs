namespace Garvora.Tsd.Receiving;

/// <summary>Pure rules of the joint card of POs of one supplier.</summary>
/// <remarks>
/// A joint card holds at most nine POs, taken in the listed order of the siblings.
/// A picked id absent from <c>siblings</c> is dropped, so the result holds only the
/// picked POs that are present.
/// </remarks>
public static class ReceivingMerge
{
    /// <summary>Whether one more PO can be added to a joint card holding <paramref name="pickedCount"/>.</summary>
    public static bool CanPickMore(int pickedCount) => pickedCount < 9;

    /// <summary>The POs to merge in, in the relative order of <paramref name="siblings"/>.</summary>
    public static IReadOnlyList<PurchaseOrderBasis> Pick(
        IEnumerable<PurchaseOrderBasis> siblings,
        IReadOnlySet<string> picked)
        => siblings.Where(o => picked.Contains(o.Id)).Take(9).ToList();
}
