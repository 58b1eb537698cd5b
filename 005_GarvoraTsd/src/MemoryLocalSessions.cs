/*
 * Holds local sessions and their lines in memory, and every read and write runs under one shared
 * lock. Sessions are keyed by identity plus session id, and lines by their line operation id
 * alone. Lines are stored with PutLine, found by session, operation or pending state, and later
 * settled in place. Purge removes the data of every identity except the one it is given.
 */
namespace Garvora.Tsd;

using System.Linq;

/// <summary>In-Speicher-Sessions.</summary>
public sealed class MemoryLocalSessions : ILocalSessions
{
    // Lock statt ConcurrentDictionary: Abfragen (PendingLines, LinesOf) lesen
    // quer über die Einträge, während nebenan geschrieben wird — konsistent nur atomar
    private readonly object _lock = new();
    /// <summary>
    /// The same session id under two identities gives two entries, and SessionsById returns both.
    /// </summary>
    private readonly Dictionary<(string Identity, string Id), TsdLocalSession> _sessions = [];
    /// <summary>
    /// A line whose LineOpId is already known replaces the old entry, whatever its session or
    /// identity.
    /// </summary>
    private readonly Dictionary<string, TsdLocalLine> _lines = [];

    public TsdLocalSession? Session(string identity, string id)
    {
        lock (_lock)
        {
            return _sessions.GetValueOrDefault((identity, id));
        }
    }

    public IReadOnlyList<TsdLocalSession> SessionsById(string id)
    {
        lock (_lock)
        {
            return _sessions.Values.Where(s => s.Id == id).ToList();
        }
    }

    public IReadOnlyList<TsdLocalSession> Sessions(string identity, string warehouseId)
    {
        lock (_lock)
        {
            // Newest first; sessions with equal CreatedAtMs are ordered by id, descending ordinal,
            // so the order is deterministic.
            return [.. _sessions.Values.Where(s => s.Identity == identity && s.WarehouseId == warehouseId)
                .OrderByDescending(s => s.CreatedAtMs)
                .ThenByDescending(s => s.Id, StringComparer.Ordinal)];
        }
    }

    public void PutSession(TsdLocalSession s)
    {
        lock (_lock)
        {
            _sessions[(s.Identity, s.Id)] = s;
        }
    }

    public void PutLine(TsdLocalLine l)
    {
        lock (_lock)
        {
            _lines[l.LineOpId] = l;
        }
    }

    public IReadOnlyList<TsdLocalLine> Lines(string identity, string sessionId)
    {
        lock (_lock)
        {
            return [.. _lines.Values.Where(l => l.Identity == identity && l.SessionId == sessionId)
                .OrderByDescending(l => l.AtMs)
                .ThenByDescending(l => l.LineOpId, StringComparer.Ordinal)];
        }
    }

    public IReadOnlyList<TsdLocalLine> LinesOf(string operationId)
    {
        lock (_lock)
        {
            return [.. _lines.Values.Where(l => l.OperationId == operationId)];
        }
    }

    public IReadOnlyList<TsdLocalLine> PendingLines()
    {
        lock (_lock)
        {
            return [.. _lines.Values.Where(l => l.State == "pending")];
        }
    }

    public void SettleLine(string lineOpId, string state, string? code, IReadOnlyList<string> events)
    {
        lock (_lock)
        {
            // Settling an unknown line does nothing and reports nothing.
            if (!_lines.TryGetValue(lineOpId, out TsdLocalLine? l))
                return;

            _lines[lineOpId] = l with
            {
                State = state,
                Code = code,
                Events = events.Count > 0 ? events : l.Events,
            };
        }
    }

    public void Purge(string exceptIdentity)
    {
        lock (_lock)
        {
            // Keys are copied with ToList first, because removing entries while enumerating the
            // dictionary would throw.
            foreach ((string Identity, string Id) key in _sessions.Keys
                .Where(k => k.Identity != exceptIdentity)
                .ToList())
                _ = _sessions.Remove(key);

            // Pending lines of other identities are kept even though their sessions are removed
            // above.
            foreach (KeyValuePair<string, TsdLocalLine> kv in _lines
                .Where(kv => kv.Value.Identity != exceptIdentity
                    && kv.Value.State != "pending")
                .ToList())
                _ = _lines.Remove(kv.Key);
        }
    }
}
