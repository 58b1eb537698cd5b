using Garvora.Auth.Sessions;
using Garvora.Auth.Tokens;
using Garvora.Auth.Yc;
using Garvora.Core.Config;
using Garvora.Auth.Login;
using Garvora.Auth.Social;
using Garvora.Auth.Aws;
using Garvora.Auth.Net;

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
public enum SignInMessageKind { None, InvalidCredentials, NoNetwork, Failed, TotpWrong, TotpExpired, TotpNoNetwork, TotpFailed, PinRequired, InvalidPin, CodeExpired, CodeNotFound, CodeNotConnected, RegisterMustAgreeToTerms, RegisterPasswordTooShort, RegisterPasswordMismatch, RegisterSignUp, ResetPasswordRequirements, ResetSendFailed, ResetResetFailed, SocialCancelled, SocialFailed, SocialUnavailable, SocialNoAccount, SocialLinkRequired, SocialLinkExpired, SocialEmailTaken, DeviceCodeUnavailable, DeviceCodeRateLimited, DeviceCodeFailed }
public enum SignInNotice { None, ResetSuccess, SocialInBrowser, SocialLinked }
/// <summary>
/// Idle is the zero value.
/// </summary>
public enum DeviceCodeState { Idle, Starting, WaitingForApproval, Expired, Denied, Failed }

/// <summary>
/// The sign-in screen's state machine over <see cref="ISignInBackend"/>: which page is shown, the
/// message and notice on it, whether a call is running, and the <see cref="SignedIn"/> event the
/// host completes the session from. The view only renders this state and forwards gestures.
/// </summary>
public sealed class SignInFlow(ISignInBackend backend, SignInOptions? options = null)
{
    public SignInOptions Options { get; } = options ?? new SignInOptions();
    public SignInPage Page { get; private set; } = SignInPage.Password;
    public SignInMessage Message { get; private set; } = SignInMessage.None;
    public SignInNotice Notice { get; private set; }
    public bool Busy { get; private set; }

    /// <summary>The owner-signup page the register step offers, and whether this is an internal build.</summary>
    public Account.BootstrapOptions? SignupOptions { get; private set; }
    public bool InternalBuild { get; private set; }

    private MfaChallenge? _mfa;

    /// <summary>Raised after every state change.</summary>
    public event Action? Changed;

    /// <summary>Raised once a sign-in completed; the host completes the session.</summary>
    public event Action<SignedInEvent>? SignedIn;

    /// <summary>The brand domain the user picked by hand, or null for automatic.</summary>
    public string? BrandDomain => backend.BrandDomain;

    public Task SelectBrandAsync(string? domain, CancellationToken ct = default)
    {
        backend.BrandDomain = domain;
        Show(Page, SignInMessage.None);
        return Task.CompletedTask;
    }

    public void ApplySignupOptions(Account.BootstrapOptions? signupOptions, bool internalBuild)
    {
        SignupOptions = signupOptions;
        InternalBuild = internalBuild;
        Changed?.Invoke();
    }

    public void OpenRegister() => Show(Options.AllowRegister ? SignInPage.Register : SignInPage.Password, SignInMessage.None);

    public void OpenPassword() => Show(SignInPage.Password, SignInMessage.None);

    public Task SignInAsync(string email, string password, CancellationToken ct = default) =>
        RunAsync(async () => Finish(await backend.SignInAsync(email, password, ct).ConfigureAwait(false), totp: false), ct);

    public Task ConfirmMfaAsync(string code, CancellationToken ct = default) =>
        _mfa is not { } challenge
            ? Task.CompletedTask
            : RunAsync(async () => Finish(await backend.ConfirmMfaAsync(challenge, code, ct).ConfigureAwait(false), totp: true), ct);

    private void Finish(SignInOutcome outcome, bool totp)
    {
        switch (outcome)
        {
            case SignInOutcome.Success s:
                _mfa = null;
                Show(SignInPage.Password, SignInMessage.None);
                SignedIn?.Invoke(new SignedInEvent(SignInVia.Password, s.Brand));
                break;
            case SignInOutcome.MfaRequired m:
                _mfa = m.Challenge;
                Show(SignInPage.Totp, SignInMessage.None);
                break;
            case SignInOutcome.Failure f:
                Show(Page, new SignInMessage(KindOf(f.Error, totp)));
                break;
        }
    }

    /// <summary>The message a refused sign-in or TOTP step shows.</summary>
    public static SignInMessageKind KindOf(Exception e, bool totp) => e switch
    {
        _ when AuthHttp.IsNetwork(e) => totp ? SignInMessageKind.TotpNoNetwork : SignInMessageKind.NoNetwork,
        CognitoApiException { ErrorType: "CodeMismatchException" } when totp => SignInMessageKind.TotpWrong,
        CognitoApiException { ErrorType: "NotAuthorizedException" or "ExpiredCodeException" } when totp => SignInMessageKind.TotpExpired,
        CognitoApiException { ErrorType: "NotAuthorizedException" or "UserNotFoundException" } => SignInMessageKind.InvalidCredentials,
        YcAuthException { Code: "invalid_credentials" or "user_not_found" } => SignInMessageKind.InvalidCredentials,
        _ => totp ? SignInMessageKind.TotpFailed : SignInMessageKind.Failed,
    };

    private async Task RunAsync(Func<Task> call, CancellationToken ct)
    {
        if (Busy) return;
        Busy = true;
        Show(Page, SignInMessage.None);
        try { await call().ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Show(Page, new SignInMessage(AuthHttp.IsNetwork(e) ? SignInMessageKind.NoNetwork : SignInMessageKind.Failed));
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    private void Show(SignInPage page, SignInMessage message)
    {
        Page = page;
        Message = message;
        Notice = SignInNotice.None;
        Changed?.Invoke();
    }
}
