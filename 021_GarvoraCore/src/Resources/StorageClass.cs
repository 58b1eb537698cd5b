namespace Garvora.Core.Resources;

/// <summary>
/// How a path orders itself under low-disk pressure. <see cref="Durable"/> (OAuth/session
/// material, the forced release journal) is written first even on a constrained volume;
/// <see cref="Disposable"/> (stale cache, revised pagination boundaries) yields the volume
/// and leaves existing committed state untouched. <see cref="Unclassified"/> is the safe
/// default: never evicted, never told it may be dropped.
/// </summary>
public enum StorageClass
{
    /// <summary>
    /// Member zero, so an unset StorageClass is Unclassified, the never-evicted default.
    /// </summary>
    Unclassified,
    Durable,
    Disposable
}
