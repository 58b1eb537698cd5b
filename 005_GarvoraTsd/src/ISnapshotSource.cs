/*
 * Declares a paged snapshot source per warehouse, resumed from a since string and cancellable.
 */
namespace Garvora.Tsd;

public interface ISnapshotSource
{
    Task<TsdApiResult<TsdSnapshotPage>> PageAsync(string warehouseId, string since, CancellationToken ct = default);
}
