using Garvora.Auth.Aws;
using Garvora.Auth.Login;
using Garvora.Auth.Social;
using Garvora.Core.Config;

namespace Garvora.Auth.Screens;

/// <summary>
/// The authentication operations the sign-in screen needs.
///
/// This is a seam, not a convenience: production delegates to a real
/// <see cref="AuthServices"/> graph while tests can substitute a scripted
/// backend. The interface is deliberately narrow - sign-in, its secondary
/// TOTP challenge, register-and-confirm, the whole password-reset chain,
/// QR login, social sign-in and Device Code pairing - because that is the
/// workflow, not the whole SDK.
/// </summary>
public interface ISignInBackend
{
    /// <summary>Start a password sign-in.</summary>
    Task<SignInOutcome> SignInAsync(string email, string password, CancellationToken ct = default);

    /// <summary>Finish the secondary TOTP challenge with the code the user typed.</summary>
    Task<SignInOutcome> ConfirmMfaAsync(MfaChallenge challenge, string code, CancellationToken ct = default);

    /// <summary>Log in by scanning a QR code or typing its text code.</summary>
    Task<QrLoginResult> LoginWithCodeAsync(string raw, string pin, CancellationToken ct = default);

    /// <summary>Register. The result decides the screen's next step.</summary>
    Task<RegisterOutcome> RegisterAsync(string email, string password, CancellationToken ct = default);

    /// <summary>Start Cognito sign-up; the account is unconfirmed until the code arrives.</summary>
    Task<SignUpResult> AwsSignUpAsync(string email, string password, CancellationToken ct = default);

    /// <summary>Confirm a Cognito account with its emailed code.</summary>
    Task AwsConfirmSignUpAsync(string email, string code, CancellationToken ct = default);

    /// <summary>Email the reset code, listing the brands the account belongs to.</summary>
    Task<IReadOnlyList<BrandInfo>> ForgotPasswordAsync(string email, string lang, CancellationToken ct = default);

    /// <summary>Set the new password. Returns the brand whose password changed.</summary>
    Task<BrandInfo> ConfirmForgotPasswordAsync(string email, string code, string newPassword,
        CancellationToken ct = default);

    /// <summary>The brand last used, when there is one.</summary>
    Task<(BrandInfo? brand, bool remote)> PreferredBrandAsync(CancellationToken ct = default);

    /// <summary>Which sign-in methods the brand allows.</summary>
    Task<AuthMethods> MethodsAsync(BrandInfo brand, CancellationToken ct = default);

    /// <summary>Begin a social sign-in; the host opens <see cref="SocialStep"/>'s URL itself.</summary>
    Task<SocialStep> StartSocialAsync(BrandInfo brand, SocialMethod method, bool allowCreate,
        bool explicitBrand, CancellationToken ct = default);

    /// <summary>Finish a social sign-in from the callback URL the browser ended on.</summary>
    Task<SocialStep> CompleteSocialAsync(string url, CancellationToken ct = default);

    /// <summary>Attach the pending provider to the account that proved the password.</summary>
    Task<LinkResult> LinkSocialAsync(BrandInfo brand, string ticket, CancellationToken ct = default);

    /// <summary>The provider awaiting a password, or null.</summary>
    SocialProvider? PendingSocial { get; }

    /// <summary>Abandon a pending social link.</summary>
    void CancelPendingSocial();

    /// <summary>The host's brand-domain preference, read and written by the launcher.</summary>
    string? BrandDomain { get; set; }

    /// <summary>Start a Device Code pairing.</summary>
    /// <remarks>
    /// <paramref name="as"/> is the screen's list of labels to pair under
    /// (<see cref="SignInOptions.DeviceCodeAs"/>). A backend that does not
    /// implement it reports the pairing as unavailable.
    /// </remarks>
    Task<DeviceCodeStartResult> StartDeviceCodeAsync(BrandInfo brand, IReadOnlyList<string> @as,
        string lang, CancellationToken ct = default)
        => Task.FromResult<DeviceCodeStartResult>(new DeviceCodeStartResult.Unavailable("not_supported"));

    /// <summary>Collect a pairing's result once it has been approved. See <see cref="DeviceCodePoll"/>.</summary>
    Task<DeviceCodePoll> PollDeviceCodeAsync(DeviceCodePairing pairing, CancellationToken ct = default)
        => Task.FromResult<DeviceCodePoll>(new DeviceCodePoll.Expired());
}

/// <summary>
/// Adapter over <see cref="AuthServices"/> - the live backend. The graph
/// builds the client once; this only remembers the channel and the device's
/// name.
///
/// <paramref name="deviceName"/> is what the server records as this device's
/// <em>name</em> - the label an administrator sees in the console. If it is
/// left unset, the adapter names the device from the machine.
/// </summary>
public sealed class AuthServicesSignInBackend(
    AuthServices auth, string channel = "windows", string? deviceName = null) : ISignInBackend
{
    /// <summary>
    /// Every member delegates to this graph, and the adapter keeps no sign-in state of its own. The
    /// pending social provider, for example, lives in the graph's Social service. So PendingSocial
    /// and CancelPendingSocial read and change that shared service, and two adapters built over the
    /// same graph see the same pending link.
    /// </summary>
    private readonly AuthServices _auth = auth;
    /// <summary>
    /// The channel only reaches the sign-in methods query (AuthMethodsClient.FetchAsync), where it
    /// defaults to "windows". The Device Code request passes its own literal platform string, so
    /// changing this value changes which methods a brand reports but not what a pairing declares.
    /// </summary>
    private readonly string _channel = channel;
    /// <summary>
    /// When this is null, StartDeviceCodeAsync falls back to Environment.MachineName on each call.
    /// That name is read afresh every time, so renaming the machine changes the label on later
    /// pairings. An empty string is not null, so it is sent as given rather than replaced by the
    /// machine name.
    /// </summary>
    private readonly string? _deviceName = deviceName;

    /// <inheritdoc />
    public Task<SignInOutcome> SignInAsync(string email, string password, CancellationToken ct = default) =>
        _auth.Gateway.SignInAsync(email, password, ct);

    /// <inheritdoc />
    public Task<SignInOutcome> ConfirmMfaAsync(MfaChallenge challenge, string code, CancellationToken ct = default) =>
        _auth.Gateway.ConfirmMfaAsync(challenge, code, ct);

    /// <inheritdoc />
    public Task<QrLoginResult> LoginWithCodeAsync(string raw, string pin, CancellationToken ct = default) =>
        _auth.Gateway.LoginWithScanAsync(raw, pin, ct);

    /// <inheritdoc />
    public Task<RegisterOutcome> RegisterAsync(string email, string password, CancellationToken ct = default) =>
        _auth.Gateway.RegisterAsync(email, password, ct);

    /// <inheritdoc />
    public Task<SignUpResult> AwsSignUpAsync(string email, string password, CancellationToken ct = default) =>
        _auth.Gateway.AwsRegistration.SignUpAsync(email, password,
            new Dictionary<string, string> { ["email"] = email }, null, ct);

    /// <inheritdoc />
    public Task AwsConfirmSignUpAsync(string email, string code, CancellationToken ct = default) =>
        _auth.Gateway.AwsRegistration.ConfirmAsync(email, code, ct);

    /// <inheritdoc />
    public Task<IReadOnlyList<BrandInfo>> ForgotPasswordAsync(string email, string lang, CancellationToken ct = default) =>
        _auth.Gateway.ForgotPasswordAsync(email, lang, ct);

    /// <inheritdoc />
    public Task<BrandInfo> ConfirmForgotPasswordAsync(string email, string code, string newPassword,
        CancellationToken ct = default) =>
        _auth.Gateway.ConfirmForgotPasswordAsync(email, code, newPassword, ct);

    /// <inheritdoc />
    public Task<(BrandInfo? brand, bool remote)> PreferredBrandAsync(CancellationToken ct = default) =>
        _auth.Gateway.PreferredBrandAsync(ct);

    /// <inheritdoc />
    public Task<AuthMethods> MethodsAsync(BrandInfo brand, CancellationToken ct = default) =>
        AuthMethodsClient.FetchAsync(brand, _channel, _auth.Http, ct: ct, app: _auth.App.BrokerAppId);

    /// <inheritdoc />
    public Task<DeviceCodeStartResult> StartDeviceCodeAsync(BrandInfo brand, IReadOnlyList<string> @as,
        string lang, CancellationToken ct = default) =>
        _auth.DeviceCode.StartAsync(brand,
            new DeviceCodeRequest(_auth.App.BrokerAppId, @as,
                _deviceName ?? Environment.MachineName,
                "windows", _auth.InstallId.Get(),
                ClientIdentity.AppVersion
                    ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3),
                Lang: lang), ct);

    /// <inheritdoc />
    public Task<DeviceCodePoll> PollDeviceCodeAsync(DeviceCodePairing pairing, CancellationToken ct = default) =>
        _auth.DeviceCode.ExchangeAsync(pairing, ct);

    /// <inheritdoc />
    public Task<SocialStep> StartSocialAsync(BrandInfo brand, SocialMethod method, bool allowCreate,
        bool explicitBrand, CancellationToken ct = default) =>
        _auth.Social.StartAsync(brand, method, allowCreate, explicitBrand, ct);

    /// <inheritdoc />
    public Task<SocialStep> CompleteSocialAsync(string url, CancellationToken ct = default) =>
        _auth.Social.CompleteAsync(url, ct);

    /// <inheritdoc />
    public Task<LinkResult> LinkSocialAsync(BrandInfo brand, string ticket, CancellationToken ct = default) =>
        _auth.Social.LinkAsync(brand, ticket, ct);

    /// <inheritdoc />
    public SocialProvider? PendingSocial => _auth.Social.PendingProvider;

    /// <inheritdoc />
    public void CancelPendingSocial() => _auth.Social.CancelPending();

    /// <inheritdoc />
    public string? BrandDomain
    {
        // This is read through to the contour service on every access, with no copy kept here, so
        // it reflects any change that service or another writer has made since.
        get => _auth.Contour.BrandDomain;
        // The value, null included, is handed straight to SetBrandDomain. Whatever checking or
        // storing happens is done there; this setter adds none of its own.
        set => _auth.Contour.SetBrandDomain(value);
    }
}

/// <summary>
/// What the sign-in screen shows once a sign-in completed - computed, never
/// translated.
///
/// The screen produces a <em>kind</em> plus the values a sentence would have
/// embedded, and the catalogue renders the sentence, so no sentence is
/// assembled in C# and left untranslated.
/// </summary>
/// <param name="Kind">Which step needs the screen again.</param>
/// <param name="Provider">The provider a social message is about.</param>
/// <param name="Email">A second value for the social messages that need one.</param>
/// <param name="Detail">The backend's own words, for <see cref="SignInMessageKind.SocialFailed"/>.</param>
/// <param name="Arg">The redirect's display name, or an error's server string.</param>
public sealed record SignInMessage(
    SignInMessageKind Kind,
    SocialProvider? Provider = null,
    string? Email = null,
    string? Detail = null,
    string? Arg = null)
{
    /// <summary>No message.</summary>
    public static readonly SignInMessage None = new(SignInMessageKind.None);
}

/// <summary>
/// The event a sign-in produces, so the host can lifecycle the session.
///
/// The screen raises this and stops - it does not complete a session itself;
/// the launcher does the handoff. So this is the sign-in screen's
/// <em>return value</em>: it signs in, and the host completes.
/// </summary>
/// <param name="Via">How the session arrived - surfaced so the host can explain a fresh account.</param>
/// <param name="Brand">The resolved brand. Complete against this one - the email may have resolved elsewhere.</param>
/// <param name="Provider">The social provider, when that is how it arrived.</param>
/// <param name="IsNewAccount">A social consent that CREATED the account, with no ticket.</param>
/// <param name="Device">
/// The requesting device's identity, present only when this sign-in APPROVED a
/// Device Code request. The host's launcher must lifecycle <em>that device's</em>
/// session with it, never its own. <c>null</c> for every other
/// <paramref name="Via"/>.
/// </param>
public sealed record SignedInEvent(
    SignInVia Via,
    BrandInfo Brand,
    SocialProvider? Provider = null,
    bool IsNewAccount = false,
    DeviceCodeIdentity? Device = null);

/// <summary>
/// What the sign-in screen offers, as opposed to what it looks like.
///
/// Options let an application change behaviour, not appearance.
/// </summary>
public sealed record SignInOptions(
    bool AllowRegister = true,
    bool AllowReset = true,
    bool AllowCode = true,
    bool AllowSocial = true,
    bool SocialCreatesAccount = false,
    IReadOnlyList<string>? DeviceCodeAs = null,
    bool DeviceCodeHome = false,
    bool AllowPassword = true)
{
    /// <summary>The sentinel for "to <em>this</em> sign-in screen" in <see cref="DeviceCodeAs"/>.</summary>
    public const string Self = "self";

    /// <summary>The sentinel for "the <em>device itself</em>" in <see cref="DeviceCodeAs"/>.</summary>
    public const string Device = "device";

    /// <summary>Allow creating an account.</summary>
    public bool AllowRegister { get; init; } = AllowRegister;

    /// <summary>Allow the forgot-password chain.</summary>
    public bool AllowReset { get; init; } = AllowReset;

    /// <summary>Allow QR login.</summary>
    public bool AllowCode { get; init; } = AllowCode;

    /// <summary>
    /// Allow social sign-in. A brand with no provider gets none anyway - this
    /// turns it off where the account is not one a browser should finish.
    /// </summary>
    public bool AllowSocial { get; init; } = AllowSocial;

    /// <summary>
    /// Whether a LINKED social sign-in may create the account.
    /// </summary>
    /// <remarks>
    /// Off by default and that is a decision, not an oversight. A linked
    /// provider is a recovery path into the account, and it is only as strong
    /// as the provider's own security; letting it create accounts would make a
    /// weakly protected provider account an entry point.
    ///
    /// Only turn it on for a brand that genuinely wants self-service social
    /// enrolment. Members who already have an account are unaffected either
    /// way: linking an existing account never creates one.
    /// </remarks>
    public bool SocialCreatesAccount { get; init; } = SocialCreatesAccount;

    /// <summary>
    /// The application's own labels to offer a Device Code pairing under - the
    /// approving user is asked to prove whichever of them their account really
    /// holds.
    /// </summary>
    /// <remarks>
    /// <see cref="Self"/> pairs with the sign-in screen itself;
    /// <see cref="Device"/> claims no application, only the device itself.
    /// </remarks>
    public IReadOnlyList<string>? DeviceCodeAs { get; init; } = DeviceCodeAs;

    /// <summary>
    /// Offer the Device Code pairing on this screen itself. With this true
    /// the screen draws its own split layout, whatever <see cref="DeviceCodeAs"/>
    /// names.
    /// </summary>
    public bool DeviceCodeHome { get; init; } = DeviceCodeHome;

    /// <summary>
    /// Allow signing in WITH A PASSWORD on this screen at all. <c>false</c>
    /// makes it a password-LESS screen, whose content is the pairing
    /// <see cref="DeviceCodeOnly"/> draws.
    /// </summary>
    public bool AllowPassword { get; init; } = AllowPassword;

    /// <summary>
    /// The owner build: everything on, including social sign-in that creates
    /// an account, and Device Code pairing with the sign-in screen itself.
    /// </summary>
    public static readonly SignInOptions Owner = new()
    {
        SocialCreatesAccount = true,
        DeviceCodeAs = [Self],
    };

    /// <summary>
    /// A staff member's session: no registration (an administrator handles
    /// that), but password reset, QR login and social sign-in stay.
    ///
    /// Device Code is on as well, <b>pairing with the sign-in screen itself</b>.
    /// </summary>
    public static readonly SignInOptions Staff = new()
    {
        AllowRegister = false,
        DeviceCodeAs = [Self],
    };

    /// <summary>
    /// A device allowed in exactly one way: the attended Device Code pairing,
    /// here, claiming the device itself.
    ///
    /// <para>Registration, password reset, social sign-in and password sign-in
    /// are all off; QR login stays.</para>
    /// </summary>
    public static readonly SignInOptions DeviceCodeOnly = new()
    {
        AllowRegister = false,
        AllowReset = false,
        AllowCode = true,
        AllowSocial = false,
        AllowPassword = false,
        DeviceCodeAs = [Device],
        DeviceCodeHome = true,
    };
}
