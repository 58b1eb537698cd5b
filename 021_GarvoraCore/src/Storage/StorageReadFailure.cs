namespace Garvora.Core.Storage;

/// <summary>Why a company object read did not produce a blank. The exact code and base URL
/// stay in the internal log; user text comes from the mechanism alone.</summary>
public enum StorageReadFailure
{
    /// <summary>
    /// Each value is a distinct mechanism; NotFound is not folded into Failed.
    /// </summary>
    NotFound,
    Denied,
    Offline,
    Failed,
}
