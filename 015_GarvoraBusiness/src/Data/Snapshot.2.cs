using Garvora.Core.Storage;

namespace Garvora.Business.Data;

/// <summary>
/// A read-model value together with where it came from and, if the read failed, why.
/// </summary>
public sealed record Snapshot<T>(T Value, ReadSource Source, StorageReadFailure? Failure = null)
{
    /// <summary>True whenever the value isn't fresh; UI that must name the reason reads
    /// <see cref="Failure"/>.</summary>
    public bool IsStale => Source != ReadSource.Network;
}
