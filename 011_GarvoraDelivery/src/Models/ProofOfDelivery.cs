namespace Garvora.Delivery.Models;

/// Proof attached to a POD completion.
public sealed record ProofOfDelivery(
    string PhotoKey = null,
    string Recipient = null,
    bool LeftAtDoor = false,
    string Pin = null);
