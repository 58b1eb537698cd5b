using Garvora.Auth.Routing;
using Garvora.Auth.Sessions;
using Garvora.Auth.Tokens;
using Garvora.Auth.Yc;
using Garvora.Core.Config;
using Garvora.Auth.Login;
using Garvora.Auth.Social;

namespace Garvora.Auth.Screens;

/// <summary>
/// One page per step. Totp and the reset pages have no matching SignInVia value.
/// </summary>
public enum SignInPage { Password, Totp, Code, Register, RegisterVerify, ResetRequest, ResetConfirm, DeviceCode }
public enum SignInVia { Password, Code, Register, Social, DeviceCode }
/// <summary>
/// None is the zero value, so a default kind shows no message. Prefixes group the kinds by the page
/// they belong to.
/// </summary>
public enum SignInMessageKind { None, InvalidCredentials, NoNetwork, Failed, TotpWrongCode, TotpExpired, TotpNoNetwork, TotpFailed, CodePinRequired, CodeInvalidPin, CodeExpired, CodeNotFound, CodeNotConnected, MustAgreeToTerms, PasswordTooShort, PasswordMismatch, SignUpFailed, ResetPasswordRequirements, ResetSendFailed, ResetFailed, SocialCancelled, SocialFailed, SocialUnavailable, SocialNoAccount, SocialLinkRequired, SocialLinkExpired, SocialLinkedElsewhere, DeviceCodeUnavailable, DeviceCodeRateLimited, DeviceCodeFailed }
public enum SignInNotice { None, PasswordChanged, ContinueInBrowser, SocialLinked }
/// <summary>
/// Idle is the zero value.
/// </summary>
public enum DeviceCodeState { Idle, Starting, Waiting, Expired, Denied, Failed }
