namespace Garvora.Core.Models;

/// <summary>#9 — the chit-ownership marker: who holds the printed chit right now and its
/// hand-back state. Mirrors the gateway's setCustody shape (state, holderSub, holderName,
/// pickedUpAt, since, attemptId, waitUntil, returnId, reason). Write-only from the gateway
/// (passthrough, never READ-validated), so unlike OrderSummary it stays honestly Map-shaped there.</summary>
public sealed record CustodyMarker(
    string State, string HolderSub, string HolderName, string PickedUpAt,
    string Since = null, string AttemptId = null, string WaitUntil = null,
    string ReturnId = null, string Reason = null);
