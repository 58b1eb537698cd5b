/*
 * Drives the sign-in screen: each action updates Page, Message and Notice through Show, which
 * raises PropertyChanged, and every completed sign-in first resets to the password page and then
 * raises SignedIn. Past their local checks, password, MFA, code, register, reset and social
 * actions go through RunAsync, which drops a call while another is Busy and turns unexpected
 * exceptions into a NoNetwork or Failed message. State carried between calls lives in private
 * fields: the MFA challenge for ConfirmMfaAsync, the registration password for
 * ConfirmRegisterAsync, and a pending social link finished after the next successful password
 * sign-in. Device-code sign-in is not gated by Busy; its polling loop runs for as long as Pairing
 * still holds the pairing it started with.
 */
using Garvora.Auth.Sessions;
using Garvora.Auth.Tokens;
using Garvora.Auth.Yc;
using Garvora.Core.Config;
using Garvora.Auth.Login;
using Garvora.Auth.Social;
using Garvora.Auth.Aws;
using Garvora.Auth.Net;
using System.ComponentModel;

namespace Garvora.Auth.Screens;

public enum SignInPage { Password, Totp, Code, CreateAccount, RegisterVerify, ResetRequest, ResetConfirm, DeviceCode }
public enum SignInVia { Password, Code, Register, Social, DeviceCode }
public enum SignInMessageKind { None, InvalidCredentials, NoNetwork, Failed, TotpWrong, TotpExpired, TotpNoNetwork, TotpFailed, PinRequired, InvalidPin, CodeExpired, CodeNotFound, CodeNotConnected, RegisterMustAgreeToTerms, RegisterPasswordTooShort, RegisterPasswordMismatch, RegisterSignUp, ResetPasswordRequirements, ResetSendFailed, ResetResetFailed, SocialCancelled, SocialFailed, SocialUnavailable, SocialNoAccount, SocialLinkRequired, SocialLinkExpired, SocialEmailTaken, DeviceCodeUnavailable, DeviceCodeRateLimited, DeviceCodeFailed }
public enum SignInNotice { None, ResetSuccess, SocialInBrowser, SocialLinked }
public enum DeviceCodeState { Idle, Starting, WaitingForApproval, Expired, Denied, Failed }

/// <summary>
/// The sign-in screen's state machine over <see cref="ISignInBackend"/>: which page is shown, the
/// message and notice on it, whether a call is running, the device-code pairing, and the
/// <see cref="SignedIn"/> event the host completes the session from. The view only renders this
/// state and forwards gestures.
/// </summary>
public sealed class SignInFlow(ISignInBackend backend, SignInOptions? options = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null) : INotifyPropertyChanged
{
    /// <summary>The shortest password registration and reset accept.</summary>
    public const int MinPasswordLength = 8;

    /// <summary>
    /// Waits between device-code polls; Task.Delay unless one is injected.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;

    public SignInOptions Options { get; } = options ?? new SignInOptions();
    /// <summary>
    /// Reads the constructor argument, not Options: only options explicitly passed with
    /// AllowPassword false start on the device-code page, so a null argument always starts on
    /// Password.
    /// </summary>
    public SignInPage Page { get; private set; } = options is { AllowPassword: false } ? SignInPage.DeviceCode : SignInPage.Password;
    public SignInMessage Message { get; private set; } = SignInMessage.None;
    public SignInNotice Notice { get; private set; }
    /// <summary>The provider <see cref="Notice"/> is about.</summary>
    public SocialProvider? NoticeProvider { get; private set; }
    /// <summary>
    /// True only while RunAsync runs a call; device-code start and polling never set it.
    /// </summary>
    public bool Busy { get; private set; }

    /// <summary>The address the register and reset steps are about.</summary>
    public string Email { get; private set; } = "";

    /// <summary>The owner-signup page the register step offers, and whether this is an internal build.</summary>
    public Account.BootstrapOptions? SignupOptions { get; private set; }
    public bool InternalBuild { get; private set; }

    /// <summary>The device-code pairing on screen and its state.</summary>
    public DeviceCodePairing? Pairing { get; private set; }
    /// <summary>
    /// Starts Idle; SetDevice keeps it in step with Pairing.
    /// </summary>
    public DeviceCodeState DeviceCode { get; private set; }

    /// <summary>
    /// Challenge from the last MfaRequired outcome; ConfirmMfaAsync does nothing while it is null,
    /// and a success or BackToSignIn clears it.
    /// </summary>
    private MfaChallenge? _mfa;
    /// <summary>
    /// Password kept from the Aws registration path so ConfirmRegisterAsync can sign in after the
    /// code; cleared on any successful sign-in and by BackToSignIn.
    /// </summary>
    private string _password = "";
    /// <summary>
    /// A LinkRequired step waiting for the next successful password sign-in, which links it and
    /// clears it.
    /// </summary>
    private SocialStep.LinkRequired? _link;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised once a sign-in completed; the host completes the session.</summary>
    public event Action<SignedInEvent>? SignedIn;

    /// <summary>The brand domain the user picked by hand, or null for automatic.</summary>
    public string? BrandDomain => backend.BrandDomain;

    /// <summary>
    /// Re-shows the current page, which clears any message and notice.
    /// </summary>
    public Task SelectBrandAsync(string? domain, CancellationToken ct = default)
    {
        backend.BrandDomain = domain;
        Raise(nameof(BrandDomain));
        Show(Page, SignInMessage.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores both values but raises a change only for SignupOptions.
    /// </summary>
    public void ApplySignupOptions(Account.BootstrapOptions? signupOptions, bool internalBuild)
    {
        SignupOptions = signupOptions;
        InternalBuild = internalBuild;
        Raise(nameof(SignupOptions));
    }

    /// <summary>
    /// Falls back to the password page when registration is off.
    /// </summary>
    public void OpenRegister() => Show(Options.AllowRegister ? SignInPage.CreateAccount : SignInPage.Password, SignInMessage.None);

    public void OpenPassword() => Show(SignInPage.Password, SignInMessage.None);

    /// <summary>
    /// When code login or reset is off the page stays as it is, but the message and notice are
    /// still cleared.
    /// </summary>
    public void OpenCode() => Show(Options.AllowCode ? SignInPage.Code : Page, SignInMessage.None);

    public void OpenReset() => Show(Options.AllowReset ? SignInPage.ResetRequest : Page, SignInMessage.None);

    /// <summary>Leaves any step (MFA, register, reset, a pending social link) for the first page.</summary>
    public void BackToSignIn()
    {
        _mfa = null;
        _link = null;
        _password = "";
        // Tells the backend to cancel a pending social step as well.
        backend.CancelPendingSocial();
        // Same first-page rule as the initial Page, but based on Options.
        Show(Options.AllowPassword ? SignInPage.Password : SignInPage.DeviceCode, SignInMessage.None);
    }

    public Task SignInAsync(string email, string password, CancellationToken ct = default) =>
        RunAsync(async () => await FinishAsync(await backend.SignInAsync(email, password, ct).ConfigureAwait(false), totp: false, SignInVia.Password, ct).ConfigureAwait(false), ct);

    /// <summary>
    /// Without a stored challenge the call completes at once and shows nothing.
    /// </summary>
    public Task ConfirmMfaAsync(string code, CancellationToken ct = default) =>
        _mfa is not { } challenge
            ? Task.CompletedTask
            : RunAsync(async () => await FinishAsync(await backend.ConfirmMfaAsync(challenge, code, ct).ConfigureAwait(false), totp: true, SignInVia.Password, ct).ConfigureAwait(false), ct);

    /// <summary>
    /// Shared by password, MFA and both registration sign-ins; totp picks the TOTP wording of
    /// failure messages, and via is reported in SignedIn.
    /// </summary>
    private async Task FinishAsync(SignInOutcome outcome, bool totp, SignInVia via, CancellationToken ct)
    {
        switch (outcome)
        {
            case SignInOutcome.Success s:
                _mfa = null;
                _password = "";
                // Shown before linking, so a link message or notice set below is not wiped by this
                // Show.
                Show(SignInPage.Password, SignInMessage.None);
                // A provider waiting for a password is linked once the password proved the account.
                if (_link is { } link)
                {
                    _link = null;
                    // Uses the brand the sign-in succeeded on; any result other than Linked shows
                    // SocialLinkExpired.
                    if (await backend.LinkSocialAsync(s.Brand, link.Ticket, ct).ConfigureAwait(false) is LinkResult.Linked)
                        ShowNotice(SignInNotice.SocialLinked, link.Provider);
                    else
                        Show(Page, new SignInMessage(SignInMessageKind.SocialLinkExpired, link.Provider));
                }
                // Raised whether or not the link worked.
                SignedIn?.Invoke(new SignedInEvent(via, s.Brand));
                break;
            case SignInOutcome.MfaRequired m:
                // Stored for ConfirmMfaAsync, which is otherwise a no-op.
                _mfa = m.Challenge;
                Show(SignInPage.Totp, SignInMessage.None);
                break;
            case SignInOutcome.Failure f:
                // Stays on the current page, so a wrong TOTP keeps the Totp page and a refused
                // password keeps Password.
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

    // ------------------------------------------------------------------ login code

    /// <summary>Redeems a scanned or typed login code (with its PIN when the code asks for one).</summary>
    public Task LoginWithCodeAsync(string raw, string pin, CancellationToken ct = default) =>
        RunAsync(async () =>
        {
            // Every result other than Success keeps or puts the user on the Code page.
            switch (await backend.LoginWithCodeAsync(raw, pin, ct).ConfigureAwait(false))
            {
                case QrLoginResult.Success s:
                    Show(SignInPage.Password, SignInMessage.None);
                    // The brand comes from the session's user pool, with Brands.Default when no
                    // brand matches.
                    SignedIn?.Invoke(new SignedInEvent(SignInVia.Code,
                        Brands.ByUserPoolId(s.Session.UserPoolId) ?? Brands.Default));
                    break;
                case QrLoginResult.PinRequired: Show(SignInPage.Code, new SignInMessage(SignInMessageKind.PinRequired)); break;
                case QrLoginResult.InvalidPin: Show(SignInPage.Code, new SignInMessage(SignInMessageKind.InvalidPin)); break;
                case QrLoginResult.Expired: Show(SignInPage.Code, new SignInMessage(SignInMessageKind.CodeExpired)); break;
                case QrLoginResult.NotFound: Show(SignInPage.Code, new SignInMessage(SignInMessageKind.CodeNotFound)); break;
                // NotConnected passes its code as the message argument, and Error passes its text
                // as detail.
                case QrLoginResult.NotConnected n: Show(SignInPage.Code, new SignInMessage(SignInMessageKind.CodeNotConnected, Arg: n.Code)); break;
                case QrLoginResult.Error e: Show(SignInPage.Code, new SignInMessage(SignInMessageKind.Failed, Detail: e.Message)); break;
            }
        }, ct);

    // ------------------------------------------------------------------ register

    /// <summary>Creates the account: YC signs in at once; Cognito mails a code for
    /// <see cref="ConfirmRegisterAsync"/> unless the pool confirmed the account already.</summary>
    public Task RegisterAsync(string email, string password, string repeat, bool agreedToTerms, CancellationToken ct = default)
    {
        // Checks run in order and the first failure wins: with terms agreed, password abc and
        // repeat xyz give RegisterPasswordTooShort, not the mismatch.
        var local = !agreedToTerms ? SignInMessageKind.RegisterMustAgreeToTerms
            : password.Length < MinPasswordLength ? SignInMessageKind.RegisterPasswordTooShort
            : password != repeat ? SignInMessageKind.RegisterPasswordMismatch
            : SignInMessageKind.None;
        // Local rejections bypass RunAsync, so they show even while Busy and do not set it.
        if (local != SignInMessageKind.None)
        {
            Show(SignInPage.CreateAccount, new SignInMessage(local));
            return Task.CompletedTask;
        }
        // The email is trimmed and kept for the confirm step; the password is used as typed.
        Email = email.Trim();
        return RunAsync(async () =>
        {
            try
            {
                switch (await backend.RegisterAsync(Email, password, ct).ConfigureAwait(false))
                {
                    case RegisterOutcome.Success s:
                        Show(SignInPage.Password, SignInMessage.None);
                        SignedIn?.Invoke(new SignedInEvent(SignInVia.Register, s.Brand));
                        break;
                    case RegisterOutcome.Failure f:
                        Show(SignInPage.CreateAccount, new SignInMessage(SignInMessageKind.RegisterSignUp, Detail: SignUpDetail(f.Error)));
                        break;
                    // The Aws outcome means the account is created here by a separate sign-up
                    // call.
                    case RegisterOutcome.Aws:
                        var signUp = await backend.AwsSignUpAsync(Email, password, ct).ConfigureAwait(false);
                        // Saved before the branch so ConfirmRegisterAsync can sign in with it
                        // later.
                        _password = password;
                        // A pool that has already confirmed the account lets the sign-in happen
                        // now, skipping the code page.
                        if (signUp.Confirmed)
                            await FinishAsync(await backend.SignInAsync(Email, password, ct).ConfigureAwait(false), false, SignInVia.Register, ct).ConfigureAwait(false);
                        else
                            Show(SignInPage.RegisterVerify, SignInMessage.None);
                        break;
                }
            }
            catch (Exception e) when (e is CognitoApiException or YcAuthException)
            {
                // Only CognitoApiException and YcAuthException map to the register message;
                // anything else falls through to RunAsync's generic message.
                Show(SignInPage.CreateAccount, new SignInMessage(SignInMessageKind.RegisterSignUp, Detail: SignUpDetail(e)));
            }
        }, ct);
    }

    /// <summary>Confirms the Cognito account with the mailed code and signs in with the password
    /// given at registration.</summary>
    public Task ConfirmRegisterAsync(string code, CancellationToken ct = default) =>
        RunAsync(async () =>
        {
            try
            {
                // Uses the email saved by RegisterAsync; the code is trimmed first.
                await backend.AwsConfirmSignUpAsync(Email, code.Trim(), ct).ConfigureAwait(false);
            }
            catch (CognitoApiException e)
            {
                // A rejected code leaves the user on the verify page to try again.
                Show(SignInPage.RegisterVerify, new SignInMessage(SignInMessageKind.RegisterSignUp, Detail: SignUpDetail(e)));
                return;
            }
            // Signs in with the password saved at registration; after BackToSignIn or a completed
            // sign-in it is empty.
            await FinishAsync(await backend.SignInAsync(Email, _password, ct).ConfigureAwait(false), false, SignInVia.Register, ct).ConfigureAwait(false);
        }, ct);

    /// <summary>The detail code the register message is worded by.</summary>
    public static string SignUpDetail(Exception e) => e switch
    {
        CognitoApiException { ErrorType: "UsernameExistsException" or "AliasExistsException" } => "email_taken",
        CognitoApiException { ErrorType: "InvalidPasswordException" } => "weak_password",
        CognitoApiException { ErrorType: "CodeMismatchException" } => "code_wrong",
        CognitoApiException { ErrorType: "ExpiredCodeException" } => "code_expired",
        CognitoApiException { ErrorType: "TooManyRequestsException" or "LimitExceededException" } => "busy",
        CognitoApiException { ErrorType: "InvalidParameterException" } => "invalid",
        YcAuthException y => y.Code,
        _ => "",
    };

    // ------------------------------------------------------------------ reset

    /// <summary>Mails the reset code, then shows the page that takes it.</summary>
    public Task RequestResetAsync(string email, string lang, CancellationToken ct = default)
    {
        // Stored before the call, so ConfirmResetAsync uses this address even if sending fails.
        Email = email.Trim();
        return RunAsync(async () =>
        {
            try
            {
                var sent = await backend.ForgotPasswordAsync(Email, lang, ct).ConfigureAwait(false);
                // An empty result counts as a failed send and stays on the request page.
                Show(sent.Count > 0 ? SignInPage.ResetConfirm : SignInPage.ResetRequest,
                    sent.Count > 0 ? SignInMessage.None : new SignInMessage(SignInMessageKind.ResetSendFailed));
            }
            catch (Exception e) when (e is CognitoApiException or YcAuthException)
            {
                Show(SignInPage.ResetRequest, new SignInMessage(SignInMessageKind.ResetSendFailed));
            }
        }, ct);
    }

    /// <summary>Sets the new password with the mailed code; back on the first page with the notice.</summary>
    public Task ConfirmResetAsync(string code, string newPassword, CancellationToken ct = default)
    {
        // Same minimum as registration, checked locally without a call.
        if (newPassword.Length < MinPasswordLength)
        {
            Show(SignInPage.ResetConfirm, new SignInMessage(SignInMessageKind.ResetPasswordRequirements));
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            try
            {
                await backend.ConfirmForgotPasswordAsync(Email, code.Trim(), newPassword, ct).ConfigureAwait(false);
                Show(SignInPage.Password, SignInMessage.None);
                // The notice is set after Show because Show always clears it.
                ShowNotice(SignInNotice.ResetSuccess, null);
            }
            catch (CognitoApiException e) when (e.ErrorType == "InvalidPasswordException")
            {
                // This narrower catch must stay before the general one, or a weak password would
                // show ResetResetFailed.
                Show(SignInPage.ResetConfirm, new SignInMessage(SignInMessageKind.ResetPasswordRequirements));
            }
            catch (Exception e) when (e is CognitoApiException or YcAuthException)
            {
                Show(SignInPage.ResetConfirm, new SignInMessage(SignInMessageKind.ResetResetFailed));
            }
        }, ct);
    }

    // ------------------------------------------------------------------ social

    /// <summary>Starts a social sign-in on the preferred brand; it goes on in the browser.</summary>
    public Task StartSocialAsync(SocialMethod method, CancellationToken ct = default) =>
        RunAsync(async () =>
        {
            // A null brand falls back to Brands.Default; explicitBrand is the negation of the
            // remote flag PreferredBrandAsync returns.
            var (brand, remote) = await backend.PreferredBrandAsync(ct).ConfigureAwait(false);
            var step = await backend.StartSocialAsync(brand ?? Brands.Default, method, Options.SocialCreatesAccount,
                explicitBrand: !remote, ct).ConfigureAwait(false);
            Apply(step);
        }, ct);

    /// <summary>Finishes a social sign-in from the callback URL the browser hands back.</summary>
    public Task CompleteSocialAsync(string url, CancellationToken ct = default) =>
        RunAsync(async () => Apply(await backend.CompleteSocialAsync(url, ct).ConfigureAwait(false)), ct);

    /// <summary>
    /// Maps each social step to a page, message or notice; a step that finishes the sign-in raises
    /// SignedIn.
    /// </summary>
    private void Apply(SocialStep step)
    {
        switch (step)
        {
            case SocialStep.SignedIn s:
                Show(SignInPage.Password, SignInMessage.None);
                SignedIn?.Invoke(new SignedInEvent(SignInVia.Social, s.Brand, s.Provider, s.IsNewAccount));
                break;
            // Only the notice changes; page and message stay, the message having been cleared by
            // RunAsync.
            case SocialStep.InBrowser b: ShowNotice(SignInNotice.SocialInBrowser, b.Provider); break;
            case SocialStep.LinkRequired l:
                // The password proves the account; the link follows that sign-in.
                _link = l;
                // Moves to the password page with provider and email; FinishAsync links once that
                // sign-in succeeds.
                Show(SignInPage.Password, new SignInMessage(SignInMessageKind.SocialLinkRequired, l.Provider, l.Email));
                break;
            // These failures keep the current page and only set the message.
            case SocialStep.Cancelled c: Show(Page, new SignInMessage(SignInMessageKind.SocialCancelled, c.Provider)); break;
            case SocialStep.LinkedElsewhere e: Show(Page, new SignInMessage(SignInMessageKind.SocialEmailTaken, e.Provider)); break;
            case SocialStep.NoAccount n: Show(Page, new SignInMessage(SignInMessageKind.SocialNoAccount, n.Provider, n.Email)); break;
            case SocialStep.Unavailable u: Show(Page, new SignInMessage(SignInMessageKind.SocialUnavailable, u.Provider)); break;
            case SocialStep.Failed f: Show(Page, new SignInMessage(SignInMessageKind.SocialFailed, f.Provider, Detail: f.Reason)); break;
            case SocialStep.Stale: Show(Page, new SignInMessage(SignInMessageKind.SocialLinkExpired)); break;
        }
    }

    // ------------------------------------------------------------------ device code

    /// <summary>Opens a pairing on the preferred brand and polls it until it ends: approved (the
    /// session is adopted and <see cref="SignedIn"/> raised), denied, expired or failed.</summary>
    public async Task StartDeviceCodeAsync(string lang, CancellationToken ct = default)
    {
        // A second start while one is starting or waiting returns at once; this guard takes the
        // place of Busy for device codes.
        if (DeviceCode is DeviceCodeState.Starting or DeviceCodeState.WaitingForApproval) return;
        // Any older loop still waiting sees a different Pairing at its next check and ends.
        SetDevice(DeviceCodeState.Starting, null);
        Show(SignInPage.DeviceCode, SignInMessage.None);
        // Only the brand is used here; the remote flag is ignored.
        var (brand, _) = await backend.PreferredBrandAsync(ct).ConfigureAwait(false);
        var target = brand ?? Brands.Default;
        DeviceCodeStartResult start;
        // Without DeviceCodeAs, the pairing is requested for SignInOptions.Self alone; a network
        // error becomes Unavailable, and other exceptions reach the caller because this path skips
        // RunAsync.
        try { start = await backend.StartDeviceCodeAsync(target, Options.DeviceCodeAs ?? [SignInOptions.Self], lang, ct).ConfigureAwait(false); }
        catch (Exception e) when (AuthHttp.IsNetwork(e)) { start = new DeviceCodeStartResult.Unavailable("network"); }
        switch (start)
        {
            case DeviceCodeStartResult.Started s:
                SetDevice(DeviceCodeState.WaitingForApproval, s.Pairing);
                // Awaited, so this method completes only when the pairing ends or the token is
                // cancelled.
                await PollAsync(s.Pairing, ct).ConfigureAwait(false);
                break;
            case DeviceCodeStartResult.RateLimited:
                SetDevice(DeviceCodeState.Failed, null);
                Show(SignInPage.DeviceCode, new SignInMessage(SignInMessageKind.DeviceCodeRateLimited));
                break;
            case DeviceCodeStartResult.Unavailable:
                SetDevice(DeviceCodeState.Failed, null);
                Show(SignInPage.DeviceCode, new SignInMessage(SignInMessageKind.DeviceCodeUnavailable));
                break;
            // Any other start result counts as a failure.
            default:
                SetDevice(DeviceCodeState.Failed, null);
                Show(SignInPage.DeviceCode, new SignInMessage(SignInMessageKind.DeviceCodeFailed));
                break;
        }
    }

    private async Task PollAsync(DeviceCodePairing pairing, CancellationToken ct)
    {
        // Whole seconds, never below one: an interval of 0 polls every second, and an interval of
        // 5 every five seconds.
        var interval = TimeSpan.FromSeconds(Math.Max(1, pairing.Interval));
        while (Pairing == pairing)
        {
            // Expiry is checked before each wait, against the device's UTC time.
            if (DateTimeOffset.UtcNow >= pairing.ExpiresAt) { SetDevice(DeviceCodeState.Expired, pairing); return; }
            // A cancelled token throws out of the loop to the StartDeviceCodeAsync caller.
            await _delay(interval, ct).ConfigureAwait(false);
            DeviceCodePoll poll;
            // Network errors retry at the same interval; only the expiry check at the top of the
            // loop ends that.
            try { poll = await backend.PollDeviceCodeAsync(pairing, ct).ConfigureAwait(false); }
            catch (Exception e) when (AuthHttp.IsNetwork(e)) { continue; }
            // The user left the pairing (or started another) while this poll was out.
            if (Pairing != pairing) return;
            switch (poll)
            {
                // Pending and SlowDown take the server's interval, again at least one second.
                case DeviceCodePoll.Pending p: interval = TimeSpan.FromSeconds(Math.Max(1, p.Interval)); break;
                case DeviceCodePoll.SlowDown s: interval = TimeSpan.FromSeconds(Math.Max(1, s.Interval)); break;
                // Without RetryAfter the wait doubles: 5 s, then 10 s, then 20 s.
                case DeviceCodePoll.RateLimited r: interval = r.RetryAfter ?? interval * 2; break;
                case DeviceCodePoll.SignedIn s:
                    // State and pairing are cleared before the host hears of the sign-in.
                    SetDevice(DeviceCodeState.Idle, null);
                    Show(SignInPage.Password, SignInMessage.None);
                    SignedIn?.Invoke(new SignedInEvent(SignInVia.DeviceCode, pairing.Brand, Device: s.Identity));
                    return;
                // Denied and expired end the loop with the pairing still set and show no message;
                // only DeviceCode tells the view.
                case DeviceCodePoll.Denied: SetDevice(DeviceCodeState.Denied, pairing); return;
                // NotFound is treated as an expired pairing.
                case DeviceCodePoll.Expired or DeviceCodePoll.NotFound: SetDevice(DeviceCodeState.Expired, pairing); return;
                // Only this branch also shows a message.
                default:
                    SetDevice(DeviceCodeState.Failed, pairing);
                    Show(SignInPage.DeviceCode, new SignInMessage(SignInMessageKind.DeviceCodeFailed));
                    return;
            }
        }
    }

    /// <summary>Stops polling the pairing on screen (the user left the page).</summary>
    public void CancelDeviceCode()
    {
        // Clearing Pairing ends the poll loop at its next check, and a poll already in flight is
        // dropped once it returns.
        Pairing?.Forget();
        SetDevice(DeviceCodeState.Idle, null);
    }

    // ------------------------------------------------------------------ state

    private async Task RunAsync(Func<Task> call, CancellationToken ct)
    {
        // A call made while another runs is dropped, not queued.
        if (Busy) return;
        SetBusy(true);
        // Clears the old message but keeps the page while the call runs.
        Show(Page, SignInMessage.None);
        // Everything is caught except an OperationCanceledException while this call's own token is
        // cancelled; a cancellation from elsewhere, such as a timeout, shows a message instead.
        try { await call().ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Shown on whatever page the call left.
            Show(Page, new SignInMessage(AuthHttp.IsNetwork(e) ? SignInMessageKind.NoNetwork : SignInMessageKind.Failed));
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        Busy = busy;
        Raise(nameof(Busy));
    }

    /// <summary>
    /// Both values change before either event, and PollAsync watches Pairing to know whether to go
    /// on.
    /// </summary>
    private void SetDevice(DeviceCodeState state, DeviceCodePairing? pairing)
    {
        DeviceCode = state;
        Pairing = pairing;
        Raise(nameof(DeviceCode));
        Raise(nameof(Pairing));
    }

    /// <summary>
    /// Leaves page and message alone and raises only Notice.
    /// </summary>
    private void ShowNotice(SignInNotice notice, SocialProvider? provider)
    {
        Notice = notice;
        NoticeProvider = provider;
        Raise(nameof(Notice));
    }

    /// <summary>
    /// Page is raised only when it changes; Message and Notice are always raised.
    /// </summary>
    private void Show(SignInPage page, SignInMessage message)
    {
        var moved = Page != page;
        Page = page;
        Message = message;
        // Every Show clears the notice, so callers set a notice after Show.
        Notice = SignInNotice.None;
        if (moved) Raise(nameof(Page));
        Raise(nameof(Message));
        Raise(nameof(Notice));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
