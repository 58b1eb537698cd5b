/*
 * Reads the owner-folder JSON files for table codes, table waiters and the floor plan through
 * PosCanonRead.ReadOwnerFileAsync, giving it the file name, a default value, a parse lambda and a
 * clock. Each Read method returns a CopyRead wrapper, and its Fetch partner awaits that wrapper
 * and keeps only Value. For table codes and waiters, a null Value becomes an empty list or a new
 * TableWaitersFile. The floor plan read passes null as its default, and its Fetch returns Value
 * with no substitution.
 */
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Orders.Hall;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.Pos.Data;

/// <summary>
/// Коды столов и официанты зала: чтение файлов из папки владельца.
/// <c>FetchX</c> = <c>(await ReadX).Value ?? пусто</c>.
/// </summary>
public sealed class TablesRepository(IS3Storing s3, ISessionProviding sessions, TimeProvider? time = null)
{
    /// <summary>
    /// Gives Unix epoch milliseconds from the injected TimeProvider, or from the system clock when
    /// none was given, and is passed as the clock to the read helper.
    /// </summary>
    long Now() => (time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// A null Value from the read is turned into an empty array, so callers never get null here.
    /// </summary>
    public async Task<IReadOnlyList<TableCode>> FetchTableCodesAsync(string? locationId = null, CancellationToken ct = default)
        => (await ReadTableCodesAsync(locationId, ct).ConfigureAwait(false)).Value ?? Array.Empty<TableCode>();

    /// <summary>
    /// The locationId is captured in the parse lambda, so location filtering happens while
    /// TablesLogic parses the raw string-keyed dictionary.
    /// </summary>
    public Task<CopyRead<IReadOnlyList<TableCode>>> ReadTableCodesAsync(string? locationId = null, CancellationToken ct = default)
        => PosCanonRead.ReadOwnerFileAsync(s3, sessions, "codes.json", Array.Empty<TableCode>(),
            raw => ParseTableCodes(Garvora.Core.Json.GarvoraJson.Deserialize<Dictionary<string, CodeEntry>>(raw), locationId), Now, ct);

    /// <summary>
    /// A null Value is replaced by a fresh TableWaitersFile.
    /// </summary>
    public async Task<TableWaitersFile> FetchTableWaitersAsync(CancellationToken ct = default)
        => (await ReadTableWaitersAsync(ct).ConfigureAwait(false)).Value ?? new TableWaitersFile();

    public Task<CopyRead<TableWaitersFile>> ReadTableWaitersAsync(CancellationToken ct = default)
        => PosCanonRead.ReadOwnerFileAsync(s3, sessions, "table-waiters.json", new TableWaitersFile(),
            raw => Garvora.Core.Json.GarvoraJson.Deserialize<TableWaitersFile>(raw), Now, ct);

    // Чистый разбор словаря кодов; логика общая с TablesLogic.
    public static IReadOnlyList<TableCode> ParseTableCodes(IReadOnlyDictionary<string, CodeEntry> map, string? locationId) => TablesLogic.ParseTableCodes(map, locationId);
}

/// <summary>
/// План зала читается из папки владельца.
/// </summary>
public sealed class FloorPlanRepository(IS3Storing s3, ISessionProviding sessions, TimeProvider? time = null)
{
    /// <summary>
    /// Uses the same clock rule as TablesRepository: the injected TimeProvider, or the system clock
    /// when none was given.
    /// </summary>
    long Now() => (time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    public async Task<FloorPlanFile> FetchFloorPlanAsync(CancellationToken ct = default)
        => (await ReadFloorPlanAsync(ct).ConfigureAwait(false)).Value;

    /// <summary>
    /// Unlike the other reads, null is passed as the default value.
    /// </summary>
    public Task<CopyRead<FloorPlanFile>> ReadFloorPlanAsync(CancellationToken ct = default)
        => PosCanonRead.ReadOwnerFileAsync(s3, sessions, "floorplan.json", null,
            raw => Garvora.Core.Json.GarvoraJson.Deserialize<FloorPlanFile>(raw), Now, ct);
}
