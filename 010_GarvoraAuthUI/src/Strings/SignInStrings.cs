using Garvora.UI.Localization;

namespace Garvora.Auth.UI.Strings;

/// <summary>Sign-in surface strings.</summary>
public static class SignInStrings
{
    /// <summary>Catalog for this assembly; registered with
    /// <see cref="GarvoraStrings"/> when the module loads.</summary>
    public static readonly GarvoraStringTable Table = new(
        typeof(SignInStrings).Assembly,
        "Garvora.Auth.UI.Strings.SignInStrings",
        "signin");

    /// <summary>Every key in this catalog.</summary>
    public static readonly string[] AllKeys =
    [
        Keys.ResetForgotPassword,
        Keys.ResetPasswordMismatch,
        Keys.SignIn,
        Keys.SignOut,
        Keys.Email,
        Keys.Password,
        Keys.InvalidCredentials,
        Keys.SigningIn,
        Keys.NoNetwork,
        Keys.Failed,
        Keys.Back,
        Keys.Or,
        Keys.CodeTitle,
        Keys.CodeLabel,
        Keys.PinLabel,
        Keys.PinRequired,
        Keys.InvalidPin,
        Keys.CodeExpired,
        Keys.CodeNotFound,
        Keys.CodeNotConnected,
        Keys.SocialGoogle,
        Keys.SocialApple,
        Keys.SocialYandex,
        Keys.SocialSber,
        Keys.SocialCancelled,
        Keys.SocialFailed,
        Keys.SocialUnavailable,
        Keys.SocialNoAccount,
        Keys.SocialLinkRequired,
        Keys.SocialLinked,
        Keys.SocialLinkExpired,
        Keys.SocialInBrowser,
        Keys.SocialEmailTaken,
        Keys.RegisterCreateAccount,
        Keys.RegisterCreateAccountCta,
        Keys.RegisterAlreadyHaveAccount,
        Keys.RegisterConfirmPassword,
        Keys.RegisterPasswordTooShort,
        Keys.RegisterPasswordMismatch,
        Keys.RegisterAgreeToTerms,
        Keys.RegisterMustAgreeToTerms,
        Keys.RegisterSignUp,
        Keys.RegisterSignUpFailed,
        Keys.RegisterVerifyEmailTitle,
        Keys.RegisterVerifyEmailHint,
        Keys.RegisterVerificationCode,
        Keys.RegisterVerify,
        Keys.RegisterSignUpWithGoogle,
        Keys.RegisterGoogleSignInFailed,
        Keys.RegisterGoogleSignInCancelled,
        Keys.RegisterGoogleNoAccount,
        Keys.RegisterRegisterWithQr,
        Keys.RegisterErrorCodeAlreadyUsed,
        Keys.RegisterErrorInvalidCode,
        Keys.RegisterOrDivider,
        Keys.BrandTitle,
        Keys.BrandHint,
        Keys.BrandAuto,
        Keys.BrandAutoHint,
        Keys.BrandCircuitInternational,
        Keys.BrandCircuitRussia,
        Keys.BrandCircuitRegional,
        Keys.BrandClose,
        Keys.ResetRequestTitle,
        Keys.ResetRequestSubtitle,
        Keys.ResetSendCode,
        Keys.ResetSendFailed,
        Keys.ResetResetTitle,
        Keys.ResetResetSubtitle,
        Keys.ResetCode,
        Keys.ResetNewPassword,
        Keys.ResetConfirmPassword,
        Keys.ResetSubmit,
        Keys.ResetResetFailed,
        Keys.ResetPasswordRequirements,
        Keys.ResetSuccess,
        Keys.ResetBackToSignIn,
        Keys.DeviceCodeTitle,
        Keys.DeviceCodeHint,
        Keys.DeviceCodeExpiresIn,
        Keys.DeviceCodeWaiting,
        Keys.DeviceCodeExpired,
        Keys.DeviceCodeRenew,
        Keys.DeviceCodeDenied,
        Keys.DeviceCodeRetry,
        Keys.DeviceCodeUnavailable,
        Keys.DeviceCodeRateLimited,
        Keys.DeviceCodeFailed,
        Keys.DeviceCodeHaveAdminCode,
        Keys.CodeScanCamera,
        Keys.CodeSignInWithPassword,
    ];

    /// <summary>
    /// Runs once when this module loads, so the catalog is in the registry by the
    /// time anything reads it.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>Resource keys for <see cref="SignInStrings"/>.</summary>
    public static class Keys
    {
        /// <summary>Forgot password (resx key <c>SignIn_ResetForgotPassword</c>).</summary>
        public const string ResetForgotPassword = "ResetForgotPassword";

        /// <summary>Password mismatch (resx key <c>SignIn_ResetPasswordMismatch</c>).</summary>
        public const string ResetPasswordMismatch = "ResetPasswordMismatch";

        /// <summary>Sign in title (resx key <c>SignIn_SignIn</c>).</summary>
        public const string SignIn = "SignIn";

        /// <summary>Sign out button label (resx key <c>SignIn_SignOut</c>).</summary>
        public const string SignOut = "SignOut";

        /// <summary>Email field label (resx key <c>SignIn_Email</c>).</summary>
        public const string Email = "Email";

        /// <summary>Password field label (resx key <c>SignIn_Password</c>).</summary>
        public const string Password = "Password";

        /// <summary>Invalid login message (resx key <c>SignIn_InvalidCredentials</c>).</summary>
        public const string InvalidCredentials = "InvalidCredentials";

        /// <summary>Signing in status (resx key <c>SignIn_SigningIn</c>).</summary>
        public const string SigningIn = "SigningIn";

        /// <summary>Sign-in network hint (resx key <c>SignIn_NoNetwork</c>).</summary>
        public const string NoNetwork = "NoNetwork";

        /// <summary>Login failed generic (resx key <c>SignIn_Failed</c>).</summary>
        public const string Failed = "Failed";

        /// <summary>Back button text (resx key <c>SignIn_Back</c>).</summary>
        public const string Back = "Back";

        /// <summary>Social divider (resx key <c>SignIn_Or</c>).</summary>
        public const string Or = "Or";

        /// <summary>Device-code sheet title (resx key <c>SignIn_CodeTitle</c>).</summary>
        public const string CodeTitle = "CodeTitle";

        /// <summary>Code entry label (resx key <c>SignIn_CodeLabel</c>).</summary>
        public const string CodeLabel = "CodeLabel";

        /// <summary>Device-code PIN label (resx key <c>SignIn_PinLabel</c>).</summary>
        public const string PinLabel = "PinLabel";

        /// <summary>PIN required message (resx key <c>SignIn_PinRequired</c>).</summary>
        public const string PinRequired = "PinRequired";

        /// <summary>Invalid PIN message (resx key <c>SignIn_InvalidPin</c>).</summary>
        public const string InvalidPin = "InvalidPin";

        /// <summary>Code expired message (resx key <c>SignIn_CodeExpired</c>).</summary>
        public const string CodeExpired = "CodeExpired";

        /// <summary>Code not found message (resx key <c>SignIn_CodeNotFound</c>).</summary>
        public const string CodeNotFound = "CodeNotFound";

        /// <summary>Hosted code while offline (resx key <c>SignIn_CodeNotConnected</c>), {0}=local code.</summary>
        public const string CodeNotConnected = "CodeNotConnected";

        /// <summary>Google sign-in label (resx key <c>SignIn_SocialGoogle</c>).</summary>
        public const string SocialGoogle = "SocialGoogle";

        /// <summary>Apple sign-in label (resx key <c>SignIn_SocialApple</c>).</summary>
        public const string SocialApple = "SocialApple";

        /// <summary>Yandex sign-in label (resx key <c>SignIn_SocialYandex</c>).</summary>
        public const string SocialYandex = "SocialYandex";

        /// <summary>Sber sign-in label (resx key <c>SignIn_SocialSber</c>).</summary>
        public const string SocialSber = "SocialSber";

        /// <summary>Browser cancelled message (resx key <c>SignIn_SocialCancelled</c>).</summary>
        public const string SocialCancelled = "SocialCancelled";

        /// <summary>Social failure template (resx key <c>SignIn_SocialFailed</c>), {0}=provider.</summary>
        public const string SocialFailed = "SocialFailed";

        /// <summary>Provider unavailable template (resx key <c>SignIn_SocialUnavailable</c>), {0}=provider.</summary>
        public const string SocialUnavailable = "SocialUnavailable";

        /// <summary>No Garvora account for email (resx key <c>SignIn_SocialNoAccount</c>), {0}=email.</summary>
        public const string SocialNoAccount = "SocialNoAccount";

        /// <summary>Account exists email sign-in first template (resx key <c>SignIn_SocialLinkRequired</c>), {0}=email {1}=provider.</summary>
        public const string SocialLinkRequired = "SocialLinkRequired";

        /// <summary>Provider linked success template (resx key <c>SignIn_SocialLinked</c>), {0}=provider.</summary>
        public const string SocialLinked = "SocialLinked";

        /// <summary>Social link expired template (resx key <c>SignIn_SocialLinkExpired</c>), {0}=provider.</summary>
        public const string SocialLinkExpired = "SocialLinkExpired";

        /// <summary>In-browser continuation hint (resx key <c>SignIn_SocialInBrowser</c>).</summary>
        public const string SocialInBrowser = "SocialInBrowser";

        /// <summary>Email already registered (resx key <c>SignIn_SocialEmailTaken</c>).</summary>
        public const string SocialEmailTaken = "SocialEmailTaken";

        /// <summary>Registration title (resx key <c>SignIn_RegisterCreateAccount</c>).</summary>
        public const string RegisterCreateAccount = "RegisterCreateAccount";

        /// <summary>Registration primary action (resx key <c>SignIn_RegisterCreateAccountCta</c>).</summary>
        public const string RegisterCreateAccountCta = "RegisterCreateAccountCta";

        /// <summary>Back to sign-in prompt (resx key <c>SignIn_RegisterAlreadyHaveAccount</c>).</summary>
        public const string RegisterAlreadyHaveAccount = "RegisterAlreadyHaveAccount";

        /// <summary>Confirm password label (resx key <c>SignIn_RegisterConfirmPassword</c>).</summary>
        public const string RegisterConfirmPassword = "RegisterConfirmPassword";

        /// <summary>Password too short message (resx key <c>SignIn_RegisterPasswordTooShort</c>).</summary>
        public const string RegisterPasswordTooShort = "RegisterPasswordTooShort";

        /// <summary>Passwords differ (resx key <c>SignIn_RegisterPasswordMismatch</c>).</summary>
        public const string RegisterPasswordMismatch = "RegisterPasswordMismatch";

        /// <summary>Terms consent checkbox (resx key <c>SignIn_RegisterAgreeToTerms</c>).</summary>
        public const string RegisterAgreeToTerms = "RegisterAgreeToTerms";

        /// <summary>Consent required message (resx key <c>SignIn_RegisterMustAgreeToTerms</c>).</summary>
        public const string RegisterMustAgreeToTerms = "RegisterMustAgreeToTerms";

        /// <summary>Sign up verb (resx key <c>SignIn_RegisterSignUp</c>).</summary>
        public const string RegisterSignUp = "RegisterSignUp";

        /// <summary>Generic sign-up failure (resx key <c>SignIn_RegisterSignUpFailed</c>).</summary>
        public const string RegisterSignUpFailed = "RegisterSignUpFailed";

        /// <summary>OOBE email verification gate title (resx key <c>SignIn_RegisterVerifyEmailTitle</c>).</summary>
        public const string RegisterVerifyEmailTitle = "RegisterVerifyEmailTitle";

        /// <summary>OOBE email verification hint (resx key <c>SignIn_RegisterVerifyEmailHint</c>).</summary>
        public const string RegisterVerifyEmailHint = "RegisterVerifyEmailHint";

        /// <summary>Verification code field label (resx key <c>SignIn_RegisterVerificationCode</c>).</summary>
        public const string RegisterVerificationCode = "RegisterVerificationCode";

        /// <summary>Verify action (resx key <c>SignIn_RegisterVerify</c>).</summary>
        public const string RegisterVerify = "RegisterVerify";

        /// <summary>Google sign-up entry (resx key <c>SignIn_RegisterSignUpWithGoogle</c>).</summary>
        public const string RegisterSignUpWithGoogle = "RegisterSignUpWithGoogle";

        /// <summary>Google provider failure (resx key <c>SignIn_RegisterGoogleSignInFailed</c>).</summary>
        public const string RegisterGoogleSignInFailed = "RegisterGoogleSignInFailed";

        /// <summary>Google cancel notice (resx key <c>SignIn_RegisterGoogleSignInCancelled</c>).</summary>
        public const string RegisterGoogleSignInCancelled = "RegisterGoogleSignInCancelled";

        /// <summary>No linked user account notice (resx key <c>SignIn_RegisterGoogleNoAccount</c>).</summary>
        public const string RegisterGoogleNoAccount = "RegisterGoogleNoAccount";

        /// <summary>Hosted device-code link label (resx key <c>SignIn_RegisterRegisterWithQr</c>).</summary>
        public const string RegisterRegisterWithQr = "RegisterRegisterWithQr";

        /// <summary>Registration error already used (resx key <c>SignIn_RegisterErrorCodeAlreadyUsed</c>).</summary>
        public const string RegisterErrorCodeAlreadyUsed = "RegisterErrorCodeAlreadyUsed";

        /// <summary>Registration error invalid code (resx key <c>SignIn_RegisterErrorInvalidCode</c>).</summary>
        public const string RegisterErrorInvalidCode = "RegisterErrorInvalidCode";

        /// <summary>Hosted OOBE or-divider (resx key <c>SignIn_RegisterOrDivider</c>).</summary>
        public const string RegisterOrDivider = "RegisterOrDivider";

        /// <summary>Deployment mode dialog title (resx key <c>SignIn_BrandTitle</c>).</summary>
        public const string BrandTitle = "BrandTitle";

        /// <summary>Deployment mode hint (resx key <c>SignIn_BrandHint</c>).</summary>
        public const string BrandHint = "BrandHint";

        /// <summary>Connection mode auto (resx key <c>SignIn_BrandAuto</c>).</summary>
        public const string BrandAuto = "BrandAuto";

        /// <summary>Auto mode hint (resx key <c>SignIn_BrandAutoHint</c>).</summary>
        public const string BrandAutoHint = "BrandAutoHint";

        /// <summary>International circuit label (resx key <c>SignIn_BrandCircuitInternational</c>).</summary>
        public const string BrandCircuitInternational = "BrandCircuitInternational";

        /// <summary>Russian circuit label (resx key <c>SignIn_BrandCircuitRussia</c>).</summary>
        public const string BrandCircuitRussia = "BrandCircuitRussia";

        /// <summary>Regional circuit label (resx key <c>SignIn_BrandCircuitRegional</c>).</summary>
        public const string BrandCircuitRegional = "BrandCircuitRegional";

        /// <summary>Close dialog button (resx key <c>SignIn_BrandClose</c>).</summary>
        public const string BrandClose = "BrandClose";

        /// <summary>Reset request step title (resx key <c>SignIn_ResetRequestTitle</c>).</summary>
        public const string ResetRequestTitle = "ResetRequestTitle";

        /// <summary>Reset request step subtitle (resx key <c>SignIn_ResetRequestSubtitle</c>).</summary>
        public const string ResetRequestSubtitle = "ResetRequestSubtitle";

        /// <summary>Send code button (resx key <c>SignIn_ResetSendCode</c>).</summary>
        public const string ResetSendCode = "ResetSendCode";

        /// <summary>Send code failure (resx key <c>SignIn_ResetSendFailed</c>).</summary>
        public const string ResetSendFailed = "ResetSendFailed";

        /// <summary>Confirm code step title (resx key <c>SignIn_ResetResetTitle</c>).</summary>
        public const string ResetResetTitle = "ResetResetTitle";

        /// <summary>Confirm code step subtitle (resx key <c>SignIn_ResetResetSubtitle</c>).</summary>
        public const string ResetResetSubtitle = "ResetResetSubtitle";

        /// <summary>One-time code field (resx key <c>SignIn_ResetCode</c>).</summary>
        public const string ResetCode = "ResetCode";

        /// <summary>New password field (resx key <c>SignIn_ResetNewPassword</c>).</summary>
        public const string ResetNewPassword = "ResetNewPassword";

        /// <summary>Confirm password field (resx key <c>SignIn_ResetConfirmPassword</c>).</summary>
        public const string ResetConfirmPassword = "ResetConfirmPassword";

        /// <summary>Submit new password button (resx key <c>SignIn_ResetSubmit</c>).</summary>
        public const string ResetSubmit = "ResetSubmit";

        /// <summary>Reset failure message (resx key <c>SignIn_ResetResetFailed</c>).</summary>
        public const string ResetResetFailed = "ResetResetFailed";

        /// <summary>Password policy hint (resx key <c>SignIn_ResetPasswordRequirements</c>).</summary>
        public const string ResetPasswordRequirements = "ResetPasswordRequirements";

        /// <summary>Reset succeeded message (resx key <c>SignIn_ResetSuccess</c>).</summary>
        public const string ResetSuccess = "ResetSuccess";

        /// <summary>After reset action (resx key <c>SignIn_ResetBackToSignIn</c>).</summary>
        public const string ResetBackToSignIn = "ResetBackToSignIn";

        /// <summary>Device-code sheet title override (resx key <c>SignIn_DeviceCodeTitle</c>).</summary>
        public const string DeviceCodeTitle = "DeviceCodeTitle";

        /// <summary>Device-code typing hint (resx key <c>SignIn_DeviceCodeHint</c>), {0}=verification URL.</summary>
        public const string DeviceCodeHint = "DeviceCodeHint";

        /// <summary>Badge: remaining time (resx key <c>SignIn_DeviceCodeExpiresIn</c>), {0}=time.</summary>
        public const string DeviceCodeExpiresIn = "DeviceCodeExpiresIn";

        /// <summary>Waiting overlay (resx key <c>SignIn_DeviceCodeWaiting</c>).</summary>
        public const string DeviceCodeWaiting = "DeviceCodeWaiting";

        /// <summary>Expired overlay (resx key <c>SignIn_DeviceCodeExpired</c>).</summary>
        public const string DeviceCodeExpired = "DeviceCodeExpired";

        /// <summary>Renew button (resx key <c>SignIn_DeviceCodeRenew</c>).</summary>
        public const string DeviceCodeRenew = "DeviceCodeRenew";

        /// <summary>Denied overlay (resx key <c>SignIn_DeviceCodeDenied</c>).</summary>
        public const string DeviceCodeDenied = "DeviceCodeDenied";

        /// <summary>Retry button (resx key <c>SignIn_DeviceCodeRetry</c>).</summary>
        public const string DeviceCodeRetry = "DeviceCodeRetry";

        /// <summary>Unavailable overlay (resx key <c>SignIn_DeviceCodeUnavailable</c>).</summary>
        public const string DeviceCodeUnavailable = "DeviceCodeUnavailable";

        /// <summary>Rate limited overlay (resx key <c>SignIn_DeviceCodeRateLimited</c>).</summary>
        public const string DeviceCodeRateLimited = "DeviceCodeRateLimited";

        /// <summary>Failed overlay (resx key <c>SignIn_DeviceCodeFailed</c>).</summary>
        public const string DeviceCodeFailed = "DeviceCodeFailed";

        /// <summary>Administrator fallback button (resx key <c>SignIn_DeviceCodeHaveAdminCode</c>).</summary>
        public const string DeviceCodeHaveAdminCode = "DeviceCodeHaveAdminCode";

        /// <summary>Camera scan button (resx key <c>SignIn_CodeScanCamera</c>).</summary>
        public const string CodeScanCamera = "CodeScanCamera";

        /// <summary>Enterprise credential fallback link (resx key <c>SignIn_CodeSignInWithPassword</c>).</summary>
        public const string CodeSignInWithPassword = "CodeSignInWithPassword";
    }

    /// <summary>Tooltip or button label (resx key <c>SignIn_ResetForgotPassword</c>).</summary>
    public static string ResetForgotPassword => Table.Get("ResetForgotPassword");

    /// <summary>Validation message (resx key <c>SignIn_ResetPasswordMismatch</c>).</summary>
    public static string ResetPasswordMismatch => Table.Get("ResetPasswordMismatch");

    /// <summary>Page heading (resx key <c>SignIn_SignIn</c>).</summary>
    public static string SignIn => Table.Get("SignIn");

    /// <summary>Button content (resx key <c>SignIn_SignOut</c>).</summary>
    public static string SignOut => Table.Get("SignOut");

    /// <summary>Email field label (resx key <c>SignIn_Email</c>).</summary>
    public static string Email => Table.Get("Email");

    /// <summary>Password field label (resx key <c>SignIn_Password</c>).</summary>
    public static string Password => Table.Get("Password");

    /// <summary>Error or informational message (resx key <c>SignIn_InvalidCredentials</c>).</summary>
    public static string InvalidCredentials => Table.Get("InvalidCredentials");

    /// <summary>Status text (resx key <c>SignIn_SigningIn</c>).</summary>
    public static string SigningIn => Table.Get("SigningIn");

    /// <summary>Network status indicator (resx key <c>SignIn_NoNetwork</c>).</summary>
    public static string NoNetwork => Table.Get("NoNetwork");

    /// <summary>Generic or fallback failure text (resx key <c>SignIn_Failed</c>).</summary>
    public static string Failed => Table.Get("Failed");

    /// <summary>Button content (resx key <c>SignIn_Back</c>).</summary>
    public static string Back => Table.Get("Back");

    /// <summary>OOBE visual divider between auth methods (resx key <c>SignIn_Or</c>).</summary>
    public static string Or => Table.Get("Or");

    /// <summary>Device-code sheet title (resx key <c>SignIn_CodeTitle</c>).</summary>
    public static string CodeTitle => Table.Get("CodeTitle");

    /// <summary>Code field label (resx key <c>SignIn_CodeLabel</c>).</summary>
    public static string CodeLabel => Table.Get("CodeLabel");

    /// <summary>Device-code PIN field (resx key <c>SignIn_PinLabel</c>).</summary>
    public static string PinLabel => Table.Get("PinLabel");

    /// <summary>Client-side PIN validation (resx key <c>SignIn_PinRequired</c>).</summary>
    public static string PinRequired => Table.Get("PinRequired");

    /// <summary>Device-code PIN incorrect (resx key <c>SignIn_InvalidPin</c>).</summary>
    public static string InvalidPin => Table.Get("InvalidPin");

    /// <summary>Device-code expired message (resx key <c>SignIn_CodeExpired</c>).</summary>
    public static string CodeExpired => Table.Get("CodeExpired");

    /// <summary>Device-code not found message (resx key <c>SignIn_CodeNotFound</c>).</summary>
    public static string CodeNotFound => Table.Get("CodeNotFound");

    /// <summary>Hosted device-code cannot reach cloud; points to local code (resx key <c>SignIn_CodeNotConnected</c>), {0}=local code.</summary>
    public static string CodeNotConnected(object local) =>
        Table.FormatPositional("CodeNotConnected", local);

    /// <summary>OAuth provider label (resx key <c>SignIn_SocialGoogle</c>).</summary>
    public static string SocialGoogle => Table.Get("SocialGoogle");

    /// <summary>OAuth provider label (resx key <c>SignIn_SocialApple</c>).</summary>
    public static string SocialApple => Table.Get("SocialApple");

    /// <summary>OAuth provider label (resx key <c>SignIn_SocialYandex</c>).</summary>
    public static string SocialYandex => Table.Get("SocialYandex");

    /// <summary>OAuth provider label (resx key <c>SignIn_SocialSber</c>).</summary>
    public static string SocialSber => Table.Get("SocialSber");

    /// <summary>OAuth notice when the user closes the browser (resx key <c>SignIn_SocialCancelled</c>).</summary>
    public static string SocialCancelled => Table.Get("SocialCancelled");

    /// <summary>OAuth failure with provider name (resx key <c>SignIn_SocialFailed</c>).</summary>
    public static string SocialFailed(object provider) =>
        Table.Format("SocialFailed", ("provider", provider));

    /// <summary>Provider missing on this install (resx key <c>SignIn_SocialUnavailable</c>).</summary>
    public static string SocialUnavailable(object provider) =>
        Table.Format("SocialUnavailable", ("provider", provider));

    /// <summary>No account for the verified email (resx key <c>SignIn_SocialNoAccount</c>).</summary>
    public static string SocialNoAccount(object email) =>
        Table.Format("SocialNoAccount", ("email", email));

    /// <summary>Account already exists; OAuth attach needed after sign-in (resx key <c>SignIn_SocialLinkRequired</c>).</summary>
    public static string SocialLinkRequired(object email, object provider) =>
        Table.Format("SocialLinkRequired", ("email", email), ("provider", provider));

    /// <summary>Provider linked from settings (resx key <c>SignIn_SocialLinked</c>).</summary>
    public static string SocialLinked(object provider) =>
        Table.Format("SocialLinked", ("provider", provider));

    /// <summary>Verification expired before return (resx key <c>SignIn_SocialLinkExpired</c>).</summary>
    public static string SocialLinkExpired(object provider) =>
        Table.Format("SocialLinkExpired", ("provider", provider));

    /// <summary>Continue in system browser (resx key <c>SignIn_SocialInBrowser</c>).</summary>
    public static string SocialInBrowser => Table.Get("SocialInBrowser");

    /// <summary>Social registration email already used (resx key <c>SignIn_SocialEmailTaken</c>).</summary>
    public static string SocialEmailTaken => Table.Get("SocialEmailTaken");

    /// <summary>Registration title (resx key <c>SignIn_RegisterCreateAccount</c>).</summary>
    public static string RegisterCreateAccount => Table.Get("RegisterCreateAccount");

    /// <summary>Registration submit button (resx key <c>SignIn_RegisterCreateAccountCta</c>).</summary>
    public static string RegisterCreateAccountCta => Table.Get("RegisterCreateAccountCta");

    /// <summary>Link back to sign-in (resx key <c>SignIn_RegisterAlreadyHaveAccount</c>).</summary>
    public static string RegisterAlreadyHaveAccount => Table.Get("RegisterAlreadyHaveAccount");

    /// <summary>Field label (resx key <c>SignIn_RegisterConfirmPassword</c>).</summary>
    public static string RegisterConfirmPassword => Table.Get("RegisterConfirmPassword");

    /// <summary>Validation message (resx key <c>SignIn_RegisterPasswordTooShort</c>).</summary>
    public static string RegisterPasswordTooShort => Table.Get("RegisterPasswordTooShort");

    /// <summary>Validation message (resx key <c>SignIn_RegisterPasswordMismatch</c>).</summary>
    public static string RegisterPasswordMismatch => Table.Get("RegisterPasswordMismatch");

    /// <summary>Consent checkbox text (resx key <c>SignIn_RegisterAgreeToTerms</c>).</summary>
    public static string RegisterAgreeToTerms => Table.Get("RegisterAgreeToTerms");

    /// <summary>Validation when consent unchecked (resx key <c>SignIn_RegisterMustAgreeToTerms</c>).</summary>
    public static string RegisterMustAgreeToTerms => Table.Get("RegisterMustAgreeToTerms");

    /// <summary>Registration submit (resx key <c>SignIn_RegisterSignUp</c>).</summary>
    public static string RegisterSignUp => Table.Get("RegisterSignUp");

    /// <summary>Registration failure message (resx key <c>SignIn_RegisterSignUpFailed</c>).</summary>
    public static string RegisterSignUpFailed => Table.Get("RegisterSignUpFailed");

    /// <summary>OOBE gate title (resx key <c>SignIn_RegisterVerifyEmailTitle</c>).</summary>
    public static string RegisterVerifyEmailTitle => Table.Get("RegisterVerifyEmailTitle");

    /// <summary>OOBE gate hint (resx key <c>SignIn_RegisterVerifyEmailHint</c>).</summary>
    public static string RegisterVerifyEmailHint => Table.Get("RegisterVerifyEmailHint");

    /// <summary>OOBE verification field label (resx key <c>SignIn_RegisterVerificationCode</c>).</summary>
    public static string RegisterVerificationCode => Table.Get("RegisterVerificationCode");

    /// <summary>Verify button (resx key <c>SignIn_RegisterVerify</c>).</summary>
    public static string RegisterVerify => Table.Get("RegisterVerify");

    /// <summary>Google OAuth entry (resx key <c>SignIn_RegisterSignUpWithGoogle</c>).</summary>
    public static string RegisterSignUpWithGoogle => Table.Get("RegisterSignUpWithGoogle");

    /// <summary>Google OAuth failure (resx key <c>SignIn_RegisterGoogleSignInFailed</c>).</summary>
    public static string RegisterGoogleSignInFailed => Table.Get("RegisterGoogleSignInFailed");

    /// <summary>User closed browser without finishing (resx key <c>SignIn_RegisterGoogleSignInCancelled</c>).</summary>
    public static string RegisterGoogleSignInCancelled => Table.Get("RegisterGoogleSignInCancelled");

    /// <summary>OAuth email without Garvora account (resx key <c>SignIn_RegisterGoogleNoAccount</c>).</summary>
    public static string RegisterGoogleNoAccount => Table.Get("RegisterGoogleNoAccount");

    /// <summary>OOBE hosted OTP path (resx key <c>SignIn_RegisterRegisterWithQr</c>).</summary>
    public static string RegisterRegisterWithQr => Table.Get("RegisterRegisterWithQr");

    /// <summary>Registration OTP error already redeemed (resx key <c>SignIn_RegisterErrorCodeAlreadyUsed</c>).</summary>
    public static string RegisterErrorCodeAlreadyUsed => Table.Get("RegisterErrorCodeAlreadyUsed");

    /// <summary>Registration OTP error invalid or expired (resx key <c>SignIn_RegisterErrorInvalidCode</c>).</summary>
    public static string RegisterErrorInvalidCode => Table.Get("RegisterErrorInvalidCode");

    /// <summary>OOBE divider before bootstrap OTP (resx key <c>SignIn_RegisterOrDivider</c>).</summary>
    public static string RegisterOrDivider => Table.Get("RegisterOrDivider");

    /// <summary>Deployment mode dialog title (resx key <c>SignIn_BrandTitle</c>).</summary>
    public static string BrandTitle => Table.Get("BrandTitle");

    /// <summary>Deployment mode dialog hint (resx key <c>SignIn_BrandHint</c>).</summary>
    public static string BrandHint => Table.Get("BrandHint");

    /// <summary>ComboBox item text (resx key <c>SignIn_BrandAuto</c>).</summary>
    public static string BrandAuto => Table.Get("BrandAuto");

    /// <summary>Connection mode hint (resx key <c>SignIn_BrandAutoHint</c>).</summary>
    public static string BrandAutoHint => Table.Get("BrandAutoHint");

    /// <summary>International circuit label (resx key <c>SignIn_BrandCircuitInternational</c>).</summary>
    public static string BrandCircuitInternational => Table.Get("BrandCircuitInternational");

    /// <summary>Russian circuit label (resx key <c>SignIn_BrandCircuitRussia</c>).</summary>
    public static string BrandCircuitRussia => Table.Get("BrandCircuitRussia");

    /// <summary>Regional circuit label (resx key <c>SignIn_BrandCircuitRegional</c>).</summary>
    public static string BrandCircuitRegional => Table.Get("BrandCircuitRegional");

    /// <summary>Dialog action (resx key <c>SignIn_BrandClose</c>).</summary>
    public static string BrandClose => Table.Get("BrandClose");

    /// <summary>Step 1 heading (resx key <c>SignIn_ResetRequestTitle</c>).</summary>
    public static string ResetRequestTitle => Table.Get("ResetRequestTitle");

    /// <summary>Step 1 description (resx key <c>SignIn_ResetRequestSubtitle</c>).</summary>
    public static string ResetRequestSubtitle => Table.Get("ResetRequestSubtitle");

    /// <summary>Step 1 action (resx key <c>SignIn_ResetSendCode</c>).</summary>
    public static string ResetSendCode => Table.Get("ResetSendCode");

    /// <summary>Generic send-code failure (resx key <c>SignIn_ResetSendFailed</c>).</summary>
    public static string ResetSendFailed => Table.Get("ResetSendFailed");

    /// <summary>Step 2 heading (resx key <c>SignIn_ResetResetTitle</c>).</summary>
    public static string ResetResetTitle => Table.Get("ResetResetTitle");

    /// <summary>Step 2 description (resx key <c>SignIn_ResetResetSubtitle</c>).</summary>
    public static string ResetResetSubtitle => Table.Get("ResetResetSubtitle");

    /// <summary>One-time code field (resx key <c>SignIn_ResetCode</c>).</summary>
    public static string ResetCode => Table.Get("ResetCode");

    /// <summary>New password field (resx key <c>SignIn_ResetNewPassword</c>).</summary>
    public static string ResetNewPassword => Table.Get("ResetNewPassword");

    /// <summary>Repeat new password (resx key <c>SignIn_ResetConfirmPassword</c>).</summary>
    public static string ResetConfirmPassword => Table.Get("ResetConfirmPassword");

    /// <summary>Step 2 action (resx key <c>SignIn_ResetSubmit</c>).</summary>
    public static string ResetSubmit => Table.Get("ResetSubmit");

    /// <summary>Generic reset failure (resx key <c>SignIn_ResetResetFailed</c>).</summary>
    public static string ResetResetFailed => Table.Get("ResetResetFailed");

    /// <summary>Password rules hint (resx key <c>SignIn_ResetPasswordRequirements</c>).</summary>
    public static string ResetPasswordRequirements => Table.Get("ResetPasswordRequirements");

    /// <summary>Success after password reset (resx key <c>SignIn_ResetSuccess</c>).</summary>
    public static string ResetSuccess => Table.Get("ResetSuccess");

    /// <summary>Return to login step after success (resx key <c>SignIn_ResetBackToSignIn</c>).</summary>
    public static string ResetBackToSignIn => Table.Get("ResetBackToSignIn");

    /// <summary>Device-code sheet title (resx key <c>SignIn_DeviceCodeTitle</c>).</summary>
    public static string DeviceCodeTitle => Table.Get("DeviceCodeTitle");

    /// <summary>Local code typing hint (resx key <c>SignIn_DeviceCodeHint</c>), {0}=verification URL.</summary>
    public static string DeviceCodeHint(object uri) =>
        Table.Format("DeviceCodeHint", ("uri", uri));

    /// <summary>Time left badge (resx key <c>SignIn_DeviceCodeExpiresIn</c>), {0}=formatted remaining time.</summary>
    public static string DeviceCodeExpiresIn(object time) =>
        Table.Format("DeviceCodeExpiresIn", ("time", time));

    /// <summary>Polling overlay (resx key <c>SignIn_DeviceCodeWaiting</c>).</summary>
    public static string DeviceCodeWaiting => Table.Get("DeviceCodeWaiting");

    /// <summary>Overlay when local code expired (resx key <c>SignIn_DeviceCodeExpired</c>).</summary>
    public static string DeviceCodeExpired => Table.Get("DeviceCodeExpired");

    /// <summary>Renew code action (resx key <c>SignIn_DeviceCodeRenew</c>).</summary>
    public static string DeviceCodeRenew => Table.Get("DeviceCodeRenew");

    /// <summary>Overlay when the code was denied (resx key <c>SignIn_DeviceCodeDenied</c>).</summary>
    public static string DeviceCodeDenied => Table.Get("DeviceCodeDenied");

    /// <summary>Retry action (resx key <c>SignIn_DeviceCodeRetry</c>).</summary>
    public static string DeviceCodeRetry => Table.Get("DeviceCodeRetry");

    /// <summary>Overlay when device-code sign-in is unavailable (resx key <c>SignIn_DeviceCodeUnavailable</c>).</summary>
    public static string DeviceCodeUnavailable => Table.Get("DeviceCodeUnavailable");

    /// <summary>Overlay when rate limited (resx key <c>SignIn_DeviceCodeRateLimited</c>).</summary>
    public static string DeviceCodeRateLimited => Table.Get("DeviceCodeRateLimited");

    /// <summary>Generic device-code failure overlay (resx key <c>SignIn_DeviceCodeFailed</c>).</summary>
    public static string DeviceCodeFailed => Table.Get("DeviceCodeFailed");

    /// <summary>Continue with administrator code field (resx key <c>SignIn_DeviceCodeHaveAdminCode</c>).</summary>
    public static string DeviceCodeHaveAdminCode => Table.Get("DeviceCodeHaveAdminCode");

    /// <summary>Camera QR scan action (resx key <c>SignIn_CodeScanCamera</c>).</summary>
    public static string CodeScanCamera => Table.Get("CodeScanCamera");

    /// <summary>OOBE enterprise credential path (resx key <c>SignIn_CodeSignInWithPassword</c>).</summary>
    public static string CodeSignInWithPassword => Table.Get("CodeSignInWithPassword");
}
