/*
 * Plain states for canon confirmation outcomes and verdicts.
 */
namespace Garvora.Auth.Canon;

public enum CanonOutcome
{
    Confirmed,
    Superseded,
    Unconfirmed,
    Unknown,
}

public enum CanonVerdict
{
    Pending,
    Confirmed,
    Superseded,
}
