namespace Garvora.Auth.Account;

/// <summary>Problems the owner signup can report.</summary>
public enum OwnerSignupProblemKind
{
    /// <summary>
    /// RegistrationClosed is the default value, so an unset problem reads as closed registration.
    /// </summary>
    RegistrationClosed,
    OptionsUnavailable,
    CountryRequired,
    NameRequired,
    NameTooLong,
    BusinessTypeRequired,
    CloudMismatch,
    ManagedIdentity,
    InputConflict,
    IdempotencyConflict,
    Validation,
    SignInRequired,
    Offline,
    Server,
}

/// <summary>Steps of the owner signup.</summary>
public enum OwnerSignupStep
{
    /// <summary>
    /// None is the default value of an unset step.
    /// </summary>
    None,
    Unavailable,
    Company,
    Account,
    Creating,
    Done,
    Continue,
}
