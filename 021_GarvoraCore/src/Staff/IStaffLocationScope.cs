/*
 * Async resolve and peek of StaffLocationAccess, plus a synchronous Last value and LastFailed
 * flag.
 */
namespace Garvora.Core.Staff;

public interface IStaffLocationScope
{
    Task<StaffLocationAccess> ResolveAsync(CancellationToken ct = default);
    Task<StaffLocationAccess> PeekAsync(CancellationToken ct = default);
    StaffLocationAccess Last { get; }
    bool LastFailed { get; }
}
