/*
 * Declares canon verdict states and the outcome values reported for them.
 */
namespace Garvora.Auth.Canon;

public enum CanonVerdict { Pending, Confirmed, Superseded }
public enum CanonOutcome { Confirmed, Superseded, Unconfirmed, Unknown }
