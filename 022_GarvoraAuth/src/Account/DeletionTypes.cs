/*
 * Enumerations for account deletion: the account kind the server reports, what a deletion covers,
 * the steps of the deletion flow, and a deletion's reported state.
 */
using System.Text.Json.Serialization;

namespace Garvora.Auth.Account;

/// <summary>
/// The server-reported account kind.
/// </summary>
public enum AccountKind
{
    Owner,
    Staff,
    Device,
}

public enum DeletionScope
{
    OwnedAccount,
    SelfIdentity,
}

public enum DeletionStage
{
    None,
    Consequences,
    Device,
    Reauth,
    Submitting,
    Status,
}

public enum DeletionState
{
    Accepted,
    InProgress,
    Stalled,
    Completed,
}
