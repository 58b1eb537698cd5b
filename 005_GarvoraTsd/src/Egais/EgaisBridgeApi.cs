/*
 * Declares the contracts around the Egais bridge. The bridge API returns an EgaisCall from every
 * call, and acts and write-offs go out as JsonObject bodies. A grant source hands out a grant
 * string on request, and a store keeps the pairing, drafts, mark info and the write-off list. The
 * enums name act decisions, problem kinds, screen tabs, position states and write-off refusals.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Egais;

public interface IEgaisBridgeApi
{
    Task<EgaisCall> StatusAsync();
    Task<EgaisCall> WaybillsAsync();
    Task<EgaisCall> ActAsync(JsonObject body);
    Task<EgaisCall> WriteoffAsync(JsonObject body);
    /// <summary>
    /// A document's status is looked up by an identity together with a transport id, not by one
    /// key.
    /// </summary>
    Task<EgaisCall> DocStatusAsync(string identity, string transportId);
    Task<EgaisCall> RestsAsync();
}

public interface IEgaisGrantSource
{
    /// <summary>
    /// The caller picks the fresh flag on every request; the store, the bridge and this source are
    /// kept apart.
    /// </summary>
    Task<string> GrantAsync(bool fresh);
}

/// <summary>
/// Drafts are JsonObjects stored under a caller-chosen key, and RememberMarksAsync takes whole
/// waybills rather than single marks.
/// </summary>
public interface IEgaisStore
{
    Task<EgaisPairing> PairingAsync();
    Task SavePairingAsync(EgaisPairing p);
    Task<JsonObject> DraftAsync(string key);
    Task SaveDraftAsync(string key, JsonObject o);
    Task<MarkInfo> MarkInfoAsync(string mark);
    Task RememberMarksAsync(IReadOnlyList<EgaisWaybill> waybills);
    Task<IReadOnlyList<WriteoffItem>> WriteoffListAsync();
    Task SaveWriteoffListAsync(IReadOnlyList<WriteoffItem> items);
}

public enum ActDecision
{
    Accepted,
    Rejected,
    Differences,
}

public enum EgaisProblemKind
{
    Unreachable,
    NotPaired,
    NoDevice,
    OldBridge,
    UtmDown,
    GrantMissing,
    GrantStale,
    NoSection,
    ReadOnly,
    WrongOwner,
    OutOfScope,
    Repair,
    Unlinked,
    Refused,
    Failed,
    Uncertain,
    CertChanged,
    Unverified,
}

public enum EgaisTab
{
    Waybills,
    Writeoff,
}

public enum PositionState
{
    Waiting,
    Partial,
    Complete,
    Over,
}

public enum WriteoffRefusal
{
    NotAMark,
    AlreadyListed,
    NoBatch,
}
