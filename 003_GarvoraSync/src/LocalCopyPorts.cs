/*
 * Declares the local-copy ports. ICopyReducer folds a CopyDelta into a body string. ILocalCopyPort
 * is told about fetched or missing keys and peeks entries synchronously or asynchronously.
 * ILocalCopyStore keeps snapshots and deltas keyed by scope, CopyDomain and document key, with
 * per-scope deletion and pruning.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Sync;

public interface ICopyReducer
{
    string Reduce(string body, CopyDelta delta);
}

public interface ILocalCopyPort
{
    Task OnFetchedAsync(string key, string text, CancellationToken ct = default);
    Task OnMissingAsync(string key, CancellationToken ct = default);
    Task<CopyEntry> PeekAsync(string key, CancellationToken ct = default);
    CopyEntry Peek(string key);
}

public interface ILocalCopyStore
{
    CopySnapshot Get(string scope, CopyDomain domain, string docKey);
    void Put(CopySnapshot snapshot);
    IReadOnlyList<CopyDelta> Deltas(string scope, CopyDomain domain, string docKey);
    void PutDelta(string scope, CopyDomain domain, string docKey, CopyDelta delta);
    /// <summary>
    /// upTo is nullable, so the call can be made without an upper bound.
    /// </summary>
    void DropDeltas(string scope, CopyDomain domain, string docKey, long? upTo);
    IReadOnlyList<string> Scopes();
    void DeleteScope(string scope);
    void DeleteAll();
    /// <summary>
    /// Takes a millisecond age cutoff and a cap on documents per domain.
    /// </summary>
    void Prune(long olderThanMs, int maxDocsPerDomain);
}
