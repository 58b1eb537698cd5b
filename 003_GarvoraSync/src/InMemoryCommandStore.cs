/*
 * Keeps command records in memory, keyed by operation id, with a sequence counter and a
 * per-operation map of resolved ids, all guarded by one lock. InsertWithSeq hands the next
 * sequence number to a caller-supplied builder and commits the record only when its operation id
 * is new. CompleteApplied stores resolved ids and drops the row; ResolvedIds later merges those
 * maps. Setting FailWrites makes every mutating call throw WriteFailure, while reads keep working.
 */
using System.Collections.Concurrent;

namespace Garvora.Sync;

/// <summary>A store thread-safe by locking. Does not survive restarts — only for tests and in-memory flows.</summary>
public sealed class InMemoryCommandStore : ICommandStore
{
    /// <summary>
    /// Thrown both for simulated write failures and for an insert whose operation id already
    /// exists.
    /// </summary>
    public sealed class WriteFailure : IOException
    {
        public WriteFailure() : base("disk full") { }
    }

    /// <summary>Enables write failure simulation.</summary>
    public bool FailWrites
    {
        get { lock (_lock) return _failWrites; }
        set { lock (_lock) _failWrites = value; }
    }

    /// <summary>
    /// Callers already hold _lock, so _failWrites is read here without locking again.
    /// </summary>
    private void CheckWrite()
    {
        if (_failWrites) throw new WriteFailure();
    }

    public CommandRecord InsertWithSeq(Func<long, CommandRecord> build)
    {
        lock (_lock)
        {
            CheckWrite();
            // Example: with _seq at 4 the builder gets 5. _seq is advanced only after the
            // duplicate check, so a rejected insert leaves the counter at 4.
            long seq = _seq + 1;
            // The builder runs while _lock is held.
            var record = build(seq);
            if (_rows.ContainsKey(record.OperationId))
                throw new WriteFailure();
            _seq = seq;
            _rows[record.OperationId] = record;
            return record;
        }
    }

    public CommandRecord? Get(string operationId)
    {
        lock (_lock) return _rows.GetValueOrDefault(operationId);
    }

    public IReadOnlyList<CommandRecord> All()
    {
        lock (_lock) return _rows.Values.OrderBy(r => r.Seq).ToList();
    }

    public void Update(CommandRecord record)
    {
        lock (_lock)
        {
            CheckWrite();
            // Unknown ids are ignored rather than inserted.
            if (_rows.ContainsKey(record.OperationId))
                _rows[record.OperationId] = record;
        }
    }

    public void CompleteApplied(string operationId, IReadOnlyDictionary<string, string> ids)
    {
        lock (_lock)
        {
            CheckWrite();
            // An empty map leaves _ids untouched; later calls for the same operation overwrite
            // matching keys.
            if (ids.Count > 0)
            {
                if (!_ids.TryGetValue(operationId, out var map))
                    _ids[operationId] = map = new();
                foreach (var (key, value) in ids) map[key] = value;
            }
            _rows.Remove(operationId);
        }
    }

    public void Delete(string operationId)
    {
        lock (_lock)
        {
            CheckWrite();
            _rows.Remove(operationId);
        }
    }

    public IReadOnlyDictionary<string, string> ResolvedIds(IReadOnlyCollection<string> operationIds)
    {
        lock (_lock)
        {
            var map = new Dictionary<string, string>();
            foreach (var operationId in operationIds)
            {
                // When several operations resolve the same key, the one later in operationIds
                // wins.
                if (_ids.TryGetValue(operationId, out var ids))
                    foreach (var (key, value) in ids) map[key] = value;
            }
            return map;
        }
    }

    private readonly object _lock = new();
    private long _seq;
    private readonly Dictionary<string, CommandRecord> _rows = new();
    private readonly Dictionary<string, Dictionary<string, string>> _ids = new();
    private bool _failWrites;
}
