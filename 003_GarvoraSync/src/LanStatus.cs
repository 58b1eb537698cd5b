namespace Garvora.Sync;

/// <summary>The transport's diagnostic snapshot — where a caller looks when pairing, sync or enrollment silently fails.</summary>
public sealed record LanStatus
{
    /// <summary>Whether this node's Settings pane may say a staff device is linked over the kitchen's network.</summary>
    public bool HasKitchenLink => Role == LanRole.Follower || Role == LanRole.Leader && Peers.Count > 0;

    /// <summary>This node's role.</summary>
    public LanRole Role { get; init; }

    /// <summary>This node's id (empty when unpaired).</summary>
    public string NodeId { get; init; } = "";

    /// <summary>The current leader's node id while known, else <c>null</c>.</summary>
    public string? LeaderId { get; init; }

    /// <summary>The peers this node has paired with directly.</summary>
    public IReadOnlyList<string> Peers { get; init; } = [];

    /// <summary>The log's id while this node has one, else <c>null</c>.</summary>
    public string? LogId { get; init; }

    /// <summary>The number of entries behind <see cref="LogId"/>.</summary>
    public int Entries { get; init; }

    /// <summary>Of those, the entries that never closed.</summary>
    public int OpenEntries { get; init; }

    /// <summary>The applied model's content node, while this node has one — else <c>null</c>.</summary>
    public string? FeedNode { get; init; }

    /// <summary>A failed open of the sync store; <c>null</c> when it opened.</summary>
    public string? StorageError { get; init; }

    /// <summary>A failed bind of the sync plane; <c>null</c> when it bound.</summary>
    public string? DiscoveryError { get; init; }

    /// <summary>How many ops the last exchange dropped for outgrowing the pipe's per-frame cap.</summary>
    public int Oversized { get; init; }

    /// <summary>The applied model's connectivity surface; empty until a model applies.</summary>
    public string Surface { get; init; } = "";

    /// <summary>This node's own tier from the applied surface.</summary>
    public int Tier { get; init; }

    /// <summary>The bridge this node is reached through, or <c>null</c>.</summary>
    public string? BridgeId { get; init; }

    /// <summary>Whether this node is reached through a bridge.</summary>
    public bool ViaBridge { get; init; }

    /// <summary>Per-peer last completed exchange and last echoed ping.</summary>
    public IReadOnlyList<LanPeerDetail> PeerDetails { get; init; } = [];

    /// <summary>Last completed push or pull against a peer (ms since epoch).</summary>
    public long LastExchangeAtMs { get; init; }

    /// <summary>Last ping round that completed (ms since epoch).</summary>
    public long LastPingAtMs { get; init; }

    /// <summary>Whether this node is reachable from outside its own network.</summary>
    public bool CloudOnline { get; init; }

    /// <summary>The node's live route: <c>direct</c>/<c>tailscale</c>/<c>bridge</c>/<c>isolated</c>/<c>unknown</c>; <c>unknown</c> until stated.</summary>
    public string NetworkTransport { get; init; } = "unknown";

    /// <summary>Whether the required network path is not currently usable.</summary>
    public bool Isolated { get; init; }

    /// <summary>Prose for the current transport condition; defaults to the no-grant reason.</summary>
    public string? Reason { get; init; } = "no_grant_or_expired";

    /// <summary>When this node's grant expires (seconds since epoch), or <c>null</c>.</summary>
    public long? GrantExpSec { get; init; }

    /// <summary>Whether discovery trusts this node to handle guest PII.</summary>
    public bool HasPiiRight { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, which would list every property, with one line for
    /// logs. Null ids print as "-", and the storage, discovery and oversized parts appear only when
    /// set or non-zero. An unpaired default snapshot with an empty NodeId and no peers prints
    /// "LanStatus { : &lt;Role&gt;, leader -, peers [], log -, entries 0/0 open, feed - }". Entries
    /// and OpenEntries print as "entries 5/2 open", meaning 5 entries of which 2 never closed.
    /// Route, tier, bridge, ping and exchange times, peer details, grant and PII right are never
    /// included, so logs built from this line cannot show them.
    /// </summary>
    public override string ToString() =>
        $"LanStatus {{ {NodeId}: {Role}, leader {LeaderId ?? "-"}, peers [{string.Join(",", Peers)}], log {LogId ?? "-"}, entries {Entries}/{OpenEntries} open, feed {FeedNode ?? "-"}"
        + (StorageError == null ? "" : ", storage " + StorageError)
        + (DiscoveryError == null ? "" : ", discovery " + DiscoveryError)
        + (Oversized == 0 ? "" : $", oversized {Oversized}")
        + " }";
}
