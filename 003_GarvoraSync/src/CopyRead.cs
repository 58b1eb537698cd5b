/*
 * Bundles a read's state, value, fetch time and optional error.
 */
namespace Garvora.Sync;

public sealed record CopyRead<T>(CopyState State, T Value, long? FetchedAtMs, Exception? Error = null)
{
    /// <summary>
    /// Both Cached and Failed states count as offline.
    /// </summary>
    public bool IsOffline => State is CopyState.Cached or CopyState.Failed;
}
