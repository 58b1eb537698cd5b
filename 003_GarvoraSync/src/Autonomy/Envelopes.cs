namespace Garvora.Sync.Autonomy;

/// <summary>
/// What a PoS presents for a transport check: the command, the payload text, the delegated
/// signature, and an optional signing chain.
/// </summary>
public sealed record PosTransport(string Cmd, string PayloadText, string DelegationSig = "", PosChain Chain = null);

/// <summary>
/// The station-authority half of a multi-hop chain: the root public-key hash, the root-signed
/// issuance transport, the issued child key's hash, and the station signature.
/// </summary>
public sealed record PosChain(string Root = "", PosTransport Issuance = null,
    string Child = "", string Station = "");

/// <summary>A staff-signed revocation arriving with a request.</summary>
public sealed record PosRevocationInput(string Token = "", PosTransport StaffOp = null,
    long? DurablePos = null);

/// <summary>
/// Station state the command handling consults.
/// </summary>
public sealed record CommandContext(TrustSet Trust, DocContext Doc, long ReceivedAtMs,
    string Roster = "", IReadOnlyList<PosRevocationInput> Revocations = null!,
    long? BridgePos = null, IReadOnlyList<string> Stations = null!);
