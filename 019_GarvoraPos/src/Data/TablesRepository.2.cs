using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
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
/// Thin repository over the hall data in the owner's S3 prefix:
/// <c>codes.json</c> (the named/numbered code map → table list) and
/// <c>table-waiters.json</c> (table → waiter grants).
///
/// <para>Reads are prefix-relative — the S3 client already scopes to the owner
/// prefix (per ADR 0009). Uploading the floor-plan layout is out of scope here.</para>
/// </summary>
public sealed class TablesRepository
{
    private readonly IS3Storing _s3;
    private readonly ISessionProviding _sessions;
    /// <summary>
    /// A null provider means the system clock is used at each call.
    /// </summary>
    private readonly TimeProvider? _time;

    public TablesRepository(IS3Storing s3, ISessionProviding sessions, TimeProvider? time = null)
    {
        _s3 = s3;
        _sessions = sessions;
        _time = time;
    }

    /// <summary>
    /// Timestamps are Unix milliseconds in UTC, as handed to the canon read.
    /// </summary>
    private long Now() => (_time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Resolve the I6 <c>appliesWhen</c> for this location's named codes and return the
    /// distinct table list in localeCompare sort — the same order desktop and the app use.
    /// </summary>
    /// <param name="locationId">The location these tables belong to; when <c>null</c> the
    /// maintaining terminal's own location.</param>
    public async Task<IReadOnlyList<TableCode>> FetchTableCodesAsync(
        string? locationId = null, CancellationToken ct = default)
        => (await ReadTableCodesAsync(locationId, ct).ConfigureAwait(false)).Value
           ?? Array.Empty<TableCode>();

    /// <summary>
    /// DB-713: the same read as <see cref="FetchTableCodesAsync"/>, carrying the
    /// remote's CURRENT version so a caller can tell a miss from a read it has not
    /// re-proved.
    /// </summary>
    public Task<CopyRead<IReadOnlyList<TableCode>>> ReadTableCodesAsync(
        string? locationId = null, CancellationToken ct = default)
        => PosCanonRead.ReadOwnerFileAsync(
            _s3, _sessions, "codes.json", Array.Empty<TableCode>(),
            raw => ParseTableCodes(
                GarvoraJson.Deserialize<Dictionary<string, CodeEntry>>(raw), locationId),
            Now, ct);

    /// <summary>Fetch the table → waiter grants. A miss yields an empty grant set.</summary>
    public async Task<TableWaitersFile> FetchTableWaitersAsync(CancellationToken ct = default)
        => (await ReadTableWaitersAsync(ct).ConfigureAwait(false)).Value ?? new TableWaitersFile();

    /// <summary>
    /// DB-713: the read keeps the remote VERSION so a caller can tell "nothing granted"
    /// from "could not read", instead of only seeing the empty grant set.
    /// </summary>
    public Task<CopyRead<TableWaitersFile>> ReadTableWaitersAsync(CancellationToken ct = default)
        => PosCanonRead.ReadOwnerFileAsync(
            _s3, _sessions, "table-waiters.json", new TableWaitersFile(),
            raw => GarvoraJson.Deserialize<TableWaitersFile>(raw),
            Now, ct);

    /// <summary>
    /// Resolve a terminal's code map into its distinct table list for
    /// <paramref name="locationId"/>, sorted with a localeCompare collation.
    /// </summary>
    public static IReadOnlyList<TableCode> ParseTableCodes(
        IReadOnlyDictionary<string, CodeEntry> map, string? locationId) =>
        TablesLogic.ParseTableCodes(map, locationId);
}
