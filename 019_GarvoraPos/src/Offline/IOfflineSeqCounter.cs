namespace Garvora.Pos.Offline;

/// <summary>
/// Device-monotonic receipt numbers, one per request minted by this POS.
/// </summary>
public interface IOfflineSeqCounter {
    /// <summary>
    /// Numbers only rise on this device; they are not unique across stations.
    /// </summary>
    Task<int> NextAsync();
}
