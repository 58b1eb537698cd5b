/*
 * Immutable positional record holding one peer's identifiers, tier, role and last-exchange time in
 * milliseconds.
 */
namespace Garvora.Sync;

/// <summary>
/// As a record, instances with equal field values compare equal.
/// </summary>
public sealed record LanPeerDetail(
    string NodeId,
    string Surface,
    int Tier,
    string Role,
    long LastExchangeAtMs);
