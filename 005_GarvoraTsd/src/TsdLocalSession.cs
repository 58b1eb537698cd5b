/*
 * Records for cached session rows and operation lines. They keep wire strings as stored, and typed
 * views are parsed from them on every access.
 */
namespace Garvora.Tsd;

/// <summary>Сессия из локального кэша сессий (P3.2) — тот же источник, что у ViewSessions.</summary>
public sealed record TsdLocalSession(
    string Identity,
    string Id,
    string WarehouseId,
    string Kind,
    string Status,
    long Rev,
    long CreatedAtMs,
    string CreatedBySub,
    bool Mine,
    string? OpenOperationId,
    int? LinesCount,
    string? TotalsJson,
    long UpdatedAtMs,
    string? Error = null)
{
    public TsdOperationKind? KindValue => TsdOperationKinds.FromWire(Kind);

    /// <summary>
    /// An unrecognised or missing status falls back to the enum's default value rather than null.
    /// </summary>
    public TsdSessionStatus StatusValue => TsdSessionStatuses.FromWire(Status) ?? default;

    /// <summary>Итоги сессии (qtyByProduct) из totalsJson; пусто/битый JSON → пусто.</summary>
    public IReadOnlyDictionary<string, double> Totals => TsdSessionClient.ParseTotals(TotalsJson);
}

/// <summary>Строка операции (operation/lines + кэш строк).</summary>
public sealed record TsdLocalLine(
    string LineOpId,
    string Identity,
    string SessionId,
    string? ProductId,
    string? UnknownCode,
    string? Name,
    double QtyDelta,
    string Unit,
    IReadOnlyList<string> Codes,
    string BySub,
    string? StationId,
    long AtMs,
    string State,
    string Code,
    IReadOnlyList<string> Events,
    string OperationId)
{
    /// <summary>Сравнение по значениям, списки кодов и событий — поэлементно.</summary>
    public bool Equals(TsdLocalLine? other) =>
        other is not null
        && LineOpId == other.LineOpId
        && Identity == other.Identity
        && SessionId == other.SessionId
        && ProductId == other.ProductId
        && UnknownCode == other.UnknownCode
        && Name == other.Name
        && QtyDelta.Equals(other.QtyDelta)
        && Unit == other.Unit
        && Codes.SequenceEqual(other.Codes)
        && BySub == other.BySub
        && StationId == other.StationId
        && AtMs == other.AtMs
        && State == other.State
        && Code == other.Code
        && Events.SequenceEqual(other.Events)
        && OperationId == other.OperationId;

    /// <summary>
    /// Hashes only a subset of the fields compared in Equals, so equal lines always produce equal
    /// hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(LineOpId, State, Code, AtMs);
}
