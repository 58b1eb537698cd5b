namespace Garvora.Sync;

/// <summary>
/// Stopped before StartAsync listens and after Stop or a failed listen; Searching until this node
/// leads or follows.
/// </summary>
public enum LanRole { Stopped, Searching, Leader, Follower }

/// <summary>
/// Срез состояния LAN-узла.
/// </summary>
public sealed record LanStatus {
    public required LanRole Role { get; init; }
    public required string NodeId { get; init; }
    public string? LeaderId { get; init; }

    /// <summary>У лидера — его подчинённые, у подчинённого — лидер.</summary>
    public required IReadOnlyList<string> Peers { get; init; }
    /// <summary>
    /// The leader's own log or the followed one; null on a follower until synced arrives.
    /// </summary>
    public required string? LogId { get; init; }
    public int Entries { get; init; }
    /// <summary>Число открытых записей журнала.</summary>
    public int OpenEntries { get; init; }

    /// <summary>Ошибка хранилища журнала, если она есть.</summary>
    public string? StorageError { get; init; }

    /// <summary>Узел, от которого приходит выборка.</summary>
    public string? FeedNode { get; init; }

    /// <summary>Число записей, не поместившихся в кадр.</summary>
    public int Oversized { get; init; }
}
