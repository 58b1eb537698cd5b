/*
 * Answers every journal question by reading the whole store through All() on each call, then
 * filtering, sorting and projecting in memory. Apart from RecordsPage, which returns full records,
 * results are cut down to JournalRow through JournalRow.Of. Paging methods take an exclusive
 * cursor: Seq alone for Page and RecordsPage, and a (time, Seq) pair for ByNextAttempt and ByAge.
 * For example, with rows at (100,5), (100,7) and (120,3), the cursor (100,5) yields (100,7) and
 * then (120,3), so equal times are neither skipped nor repeated. Buckets groups rows by state,
 * financial flag, quarantine, the V2Wire.LooksLike result and an actor rebuilt with two null
 * fields, then counts each group.
 */
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>Представление без прекомпиляции: каждый вопрос — проход по реестру.</summary>
public sealed class ScanCommandIndex : ICommandIndex
{
    /// <summary>
    /// This is the only source of data. Because every method calls All() anew, each result reflects
    /// the store's contents at the moment of that call.
    /// </summary>
    ICommandStore _store;

    /// <summary>Скан по указанному хранилищу.</summary>
    public ScanCommandIndex(ICommandStore store) => _store = store;

    /// <inheritdoc />
    public IReadOnlyList<JournalRow> Page(long afterSeq, int limit) => _store
        .All()
        .Where(r => r.Seq > afterSeq)
        .OrderBy(r => r.Seq)
        .Take(limit)
        .Select(JournalRow.Of)
        .ToList();

    /// <inheritdoc />
    public IReadOnlyList<CommandRecord> RecordsPage(long afterSeq, int limit) => _store
        .All()
        .Where(r => r.Seq > afterSeq)
        .OrderBy(r => r.Seq)
        .Take(limit)
        .ToList();

    /// <inheritdoc />
    public IReadOnlyList<JournalRow> OfEntity(string entity) => _store
        .All()
        .Where(r => r.Entity == entity)
        .OrderBy(r => r.Seq)
        .Select(JournalRow.Of)
        .ToList();

    /// <inheritdoc />
    public IReadOnlyList<JournalRow> ByNextAttempt(CommandState state, long afterMs, long afterSeq, int limit) => _store
        .All()
        .Where(r => r.State == state
            && (r.NextAttemptAtMs > afterMs || r.NextAttemptAtMs == afterMs && r.Seq > afterSeq))
        .OrderBy(r => r.NextAttemptAtMs)
        .ThenBy(r => r.Seq)
        .Take(limit)
        .Select(JournalRow.Of)
        .ToList();

    /// <inheritdoc />
    public IReadOnlyList<JournalRow> ByAge(CommandState state, long afterMs, long afterSeq, int limit) => _store
        .All()
        .Where(r => r.State == state
            && (r.CreatedAtMs > afterMs || r.CreatedAtMs == afterMs && r.Seq > afterSeq))
        .OrderBy(r => r.CreatedAtMs)
        .ThenBy(r => r.Seq)
        .Take(limit)
        .Select(JournalRow.Of)
        .ToList();

    /// <inheritdoc />
    public IReadOnlyList<string> Dependents(string operationId) => _store
        .All()
        .Where(r => r.Deps.Contains(operationId))
        .Select(r => r.OperationId)
        .ToList();

    /// <inheritdoc />
    public IReadOnlySet<string> Present(IReadOnlyCollection<string> operationIds)
    {
        // A caller's set is used as is, with its own comparer. Any other collection is copied into
        // a HashSet once, so each lookup below avoids a linear scan, and duplicate ids collapse.
        var set = operationIds is IReadOnlySet<string> rs ? rs : operationIds.ToHashSet();
        // One pass over the store keeps the ids found in both. An id that appears more than once
        // in the store shows up once in the result, and an empty input gives an empty set.
        return _store
            .All()
            .Select(r => r.OperationId)
            .Where(set.Contains)
            .ToHashSet();
    }

    /// <inheritdoc />
    public IReadOnlyList<JournalBucket> Buckets() => _store
        .All()
        .GroupBy(r => (r.State, r.Financial, r.IsQuarantined, IsV2: V2Wire.LooksLike(r.EnvelopeJson), Actor: r.Actor is { } a
            ? CommandActor.Of(a.Cloud, a.Brand, a.OwnerId, a.Sub, null, null)
            : null))
        .Select(g => new JournalBucket(g.Key.State, g.Key.Financial, g.Key.IsQuarantined, g.Key.IsV2, g.Key.Actor, g.LongCount()))
        .ToList();
}

/// <summary>Строка журнала без envelope — с ней работают проекции и наблюдатели.</summary>
public sealed record JournalRow(
    string OperationId,
    long Seq,
    string Type,
    string Route,
    string Entity,
    bool Financial,
    CommandState State,
    long NextAttemptAtMs,
    string? Code,
    string? Quarantine,
    CommandActor? Actor,
    long CreatedAtMs)
{
    /// <summary>Ряд в карантине.</summary>
    public bool IsQuarantined => Quarantine is not null;

    /// <summary>Строка из полной записи журнала.</summary>
    public static JournalRow Of(CommandRecord r) => new(r.OperationId, r.Seq, r.Type, r.Route, r.Entity, r.Financial, r.State, r.NextAttemptAtMs, r.Code, r.Quarantine, r.Actor, r.CreatedAtMs);
}

/// <summary>Группа журнала: число записей с одинаковыми признаками.</summary>
public sealed record JournalBucket(
    CommandState? State,
    bool Financial,
    bool Quarantined,
    bool IsV2,
    CommandActor? Actor,
    long Count);
