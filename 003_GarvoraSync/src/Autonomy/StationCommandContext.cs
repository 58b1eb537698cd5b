
namespace Garvora.Sync.Autonomy;

/// <summary>
/// Inbound-verify revocation input item from StationInbox: a decoded claim
/// token (kid + sub + refreshToken + physicalPos for next-chain chaining)
/// and its bridge-assigned durable lifecycle position
/// (StorageAutonomy.RevocationPositions new slot, Stage 10.1: the
/// originally committed position replayed on re-sync, timebox/migration
/// slots beyond log_position, no cap — the issuance-ahead-of-revocation
/// gap is gone). Every key with a revoked mark must be covered (fail
/// closed, invalid_claims).
/// </summary>
public sealed record RevocationInput(string Token, long? DurablePos = null);

/// <summary>
/// Command context handed to StationLifecycle.VerifyCommand
/// by StationInbox for signed real commands (receivedAtMs mirrors the
/// committed receivedAt as epoch ms; trust = the bundle's CRDT-resolved
/// trust set).
/// </summary>
public sealed record StationCommandContext(
    TrustSet Trust,
    DocContext Doc,
    long ReceivedAtMs,
    IReadOnlyList<RevocationInput>? Revocations = null,
    long? BridgePos = null);
