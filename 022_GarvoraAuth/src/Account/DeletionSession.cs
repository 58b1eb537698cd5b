namespace Garvora.Auth.Account;

/// <summary>What reauthentication proved, and what it proved it about: the
/// account a login was just verified to be, in its own terms - its sub and its
/// kind - and the identity service the proof was made against. Its text form
/// leaves out the e-mail, the address and the token.</summary>
public sealed record DeletionSession(
    string? Circuit,
    string Brand,
    string ApiBase,
    string Sub,
    string? Email,
    AccountKind Kind,
    string IdToken)
{
    /// <summary>
    /// This replaces the record's generated ToString, which would print Email, ApiBase and IdToken.
    /// </summary>
    public override string ToString() => $"DeletionSession({Circuit}, {Brand}, sub={Sub}, kind={Kind})";
}
