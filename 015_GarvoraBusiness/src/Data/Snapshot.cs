using Garvora.Core.Storage;

namespace Garvora.Business.Data;

/// <summary>One emission of a stale-while-revalidate read: the parsed value, where it came from, and the failure
/// class when the network read failed.</summary>
public sealed record Snapshot<T>(T Value, ReadSource Source, StorageReadFailure? Failure = null)
{
    /// <summary>True when the network read failed because the device could not reach it — callers show the value
    /// as stale.</summary>
    public bool IsStale => Failure == StorageReadFailure.Offline || Failure == StorageReadFailure.Failed;
}
