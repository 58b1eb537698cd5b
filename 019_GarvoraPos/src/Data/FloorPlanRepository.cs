using System;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Json;
using Garvora.Core.Runtime;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Orders.Hall;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.Pos.Data;

/// <summary>
/// Reads the floor-plan geometry — <c>floorplan.json</c> — from the owner's S3 prefix
/// (<c>{owner}/floorplan.json</c>, per ADR 0009; the S3 client is already scoped
/// there). The app's Tables screen is a layout map (`showMap`) that resolves a
/// table's real <c>(x, y, shape)</c> against this file; without it every table
/// collapses to the grid fallback. Desktop reads the same file as
/// <c>fetchFloorPlan()</c>.
/// </summary>
public sealed class FloorPlanRepository
{
    private readonly IS3Storing _s3;
    /// <summary>
    /// Nullable here, unlike TablesRepository; the session provider is passed on as given.
    /// </summary>
    private readonly ISessionProviding? _sessions;
    private readonly TimeProvider? _time;

    public FloorPlanRepository(IS3Storing s3, ISessionProviding? sessions, TimeProvider? time = null)
    {
        _s3 = s3;
        _sessions = sessions;
        _time = time;
    }

    private long Now() => (_time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// The published floor plan, or <c>null</c> on a miss. Version-or-throw per ADR 0009.
    /// </summary>
    public async Task<FloorPlanFile?> FetchFloorPlanAsync(CancellationToken ct = default)
        => (await ReadFloorPlanAsync(ct).ConfigureAwait(false)).Value;

    /// <summary>
    /// DB-713: the geometry read through the same owner-file canon read as the other
    /// hall data, so a miss and a present plan are judged by one fetch.
    /// </summary>
    public Task<CopyRead<FloorPlanFile?>> ReadFloorPlanAsync(CancellationToken ct = default)
        => PosCanonRead.ReadOwnerFileAsync<FloorPlanFile?>(
            _s3, _sessions, "floorplan.json", null,
            raw => GarvoraJson.Deserialize<FloorPlanFile>(raw),
            Now, ct);
}
