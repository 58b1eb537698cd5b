/*
 * Declares the LAN-side ports. ILanNetwork listens and connects, handing each accepted ILanLink to
 * a callback, and links exchange whole byte-array frames. IBridgeProbeConnector connects with a
 * millisecond timeout. ILanDiscovery advertises and lists LanAdvert records, and ILanGossip offers
 * a fingerprint, a JsonObject snapshot and acceptance of messages by sender. ILanLogStore holds
 * LanEntry items paged by long ordinals, and ILanRandom supplies n bytes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Sync;

public interface IBridgeProbeConnector
{
    Task<ILanLink> ConnectAsync(string host, int port, int timeoutMs, CancellationToken ct);
}

public interface ILanDiscovery
{
    void Advertise(LanAdvert ad);
    IReadOnlyList<LanAdvert> Adverts { get; }
    void Close();
    /// <summary>Why discovery is not running, or null while it is.</summary>
    string? Error => null;
}

public interface ILanGossip
{
    string Fingerprint();
    JsonObject Snapshot();
    bool Accept(string from, JsonObject msg);
}

public interface ILanLink
{
    string Remote { get; }
    Task SendAsync(byte[] frame);
    Task<byte[]> ReceiveAsync();
    void Close();
}

public interface ILanLogStore
{
    string? Failure { get; }
    int Count();
    int OpenCount();
    (LanEntryState State, string? Relay)? StateOf(string op);
    LanEntry? Get(string op);
    long? LseqOf(string op);
    /// <summary>
    /// exceptBridge is optional and defaults to null.
    /// </summary>
    IReadOnlyList<(long Ord, LanEntry Entry)> Page(long afterOrd, int limit, string? exceptBridge = null);
    int MarkBridge(IReadOnlyList<string> ops, string bridgeNode);
    IReadOnlyList<(long Ord, LanEntry Entry)> Since(long after, int limit);
    /// <summary>
    /// Pages by two cursors, a created value and an ordinal, for one origin.
    /// </summary>
    IReadOnlyList<(long Ord, LanEntry Entry)> OpenOthersPage(string origin, long afterCreated, long afterOrd, int limit);
    IReadOnlyList<LanEntry> OpenWindow(string origin, long sinceMs, int limit);
    IReadOnlyList<string> Ids(string origin, LanEntryState state);
    void Put(IReadOnlyList<LanLogChange> changes);
    long Renumber();
    int PruneSettled(long cutoffMs);
    void Clear();
}

public interface ILanNetwork
{
    /// <summary>
    /// The accept callback receives each incoming link, and the returned LanEndpoint describes
    /// where the network is listening.
    /// </summary>
    Task<LanEndpoint> ListenAsync(Func<ILanLink, Task> onAccept);
    Task<ILanLink> ConnectAsync(string host, int port);
    void Close();
}

public interface ILanRandom
{
    byte[] Bytes(int n);
}
