/*
 * Sign-in screen state as plain enums: the device-code flow's progress, the error message and
 * notice to show, the active page, and the route by which the user signed in.
 */
using Garvora.Auth.Login;
using Garvora.Auth.Tokens;

namespace Garvora.Auth.Screens;

public enum DeviceCodeState
{
    Idle,
    Starting,
    Waiting,
    Expired,
    Denied,
    Failed,
}

/// <summary>
/// Messages are grouped by flow: Totp for the second factor, Code for login codes, Social for
/// social login, DeviceCode for device-code sign-in, and the rest for password, registration and
/// reset.
/// </summary>
public enum SignInMessageKind
{
    None,
    InvalidCredentials,
    NoNetwork,
    Failed,
    TotpWrongCode,
    TotpExpired,
    TotpNoNetwork,
    TotpFailed,
    CodePinRequired,
    CodeInvalidPin,
    CodeExpired,
    CodeNotFound,
    CodeNotConnected,
    MustAgreeToTerms,
    PasswordTooShort,
    PasswordMismatch,
    SignUpFailed,
    ResetPasswordRequirements,
    ResetSendFailed,
    ResetFailed,
    SocialCancelled,
    SocialFailed,
    SocialUnavailable,
    SocialNoAccount,
    SocialLinkRequired,
    SocialLinkExpired,
    SocialLinkedElsewhere,
    DeviceCodeUnavailable,
    DeviceCodeRateLimited,
    DeviceCodeFailed,
}

public enum SignInNotice
{
    None,
    PasswordChanged,
    ContinueInBrowser,
    SocialLinked,
}

public enum SignInPage
{
    Password,
    Totp,
    Code,
    Register,
    RegisterVerify,
    ResetRequest,
    ResetConfirm,
    DeviceCode,
}

public enum SignInVia
{
    Password,
    Code,
    Register,
    Social,
    DeviceCode,
}
