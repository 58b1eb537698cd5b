/*
 * Exposes the sign-in, registration, password-reset, social-login, brand-choice and device-code UI
 * strings held in one GarvoraStringTable, built from this assembly, a dotted resource base name
 * and the tag "signin". A module initializer passes that table to GarvoraStrings.Register once the
 * module loads, before other code in the module runs. Reading Table there also forces the class's
 * static initializer, so the table exists before it is registered. Callers read text through the
 * per-key static members, which call Table.Get for plain text and Table.Format or
 * Table.FormatPositional for text with arguments, or through Table with a name from Keys. AllKeys,
 * Keys and the members spell the same key strings, so a key must be added, renamed or removed in
 * all three together.
 */
#nullable enable
using System;
using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Auth.UI.Strings;

/// <summary>
/// String lookup for <c>SignInStrings</c>. Access values through
/// <see cref="Table"/> (raw lookup) or the per-key static members below,
/// which read from the same table.
/// </summary>
public static class SignInStrings
{
    /// <summary>Table handle for key lookups.</summary>
    public static readonly GarvoraStringTable Table =
        new(
            typeof(SignInStrings).Assembly,
            "Garvora.Auth.UI.Strings.SignInStrings",
            "signin");

    /// <summary>Keys contributed by this catalog, in catalog order.</summary>
    public static readonly string[] AllKeys = new string[]
    {
        "SignIn",
        "SignOut",
        "Email",
        "Password",
        "InvalidCredentials",
        "SigningIn",
        "NoNetwork",
        "Failed",
        "Back",
        "Or",
        "CodeTitle",
        "CodeLabel",
        "PinLabel",
        "PinRequired",
        "InvalidPin",
        "CodeExpired",
        "CodeNotFound",
        "CodeNotConnected",
        "SocialGoogle",
        "SocialApple",
        "SocialYandex",
        "SocialSber",
        "SocialCancelled",
        "SocialFailed",
        "SocialUnavailable",
        "SocialNoAccount",
        "SocialLinkRequired",
        "SocialLinked",
        "SocialLinkExpired",
        "SocialInBrowser",
        "SocialEmailTaken",
        "RegisterCreateAccount",
        "RegisterCreateAccountCta",
        "RegisterAlreadyHaveAccount",
        "RegisterConfirmPassword",
        "RegisterPasswordTooShort",
        "RegisterPasswordMismatch",
        "RegisterAgreeToTerms",
        "RegisterMustAgreeToTerms",
        "RegisterSignUp",
        "RegisterSignUpFailed",
        "RegisterVerifyEmailTitle",
        "RegisterVerifyEmailHint",
        "RegisterVerificationCode",
        "RegisterVerify",
        "RegisterSignUpWithGoogle",
        "RegisterGoogleSignInFailed",
        "RegisterGoogleSignInCancelled",
        "RegisterGoogleNoAccount",
        "RegisterRegisterWithQr",
        "RegisterErrorCodeAlreadyUsed",
        "RegisterErrorInvalidCode",
        "RegisterOrDivider",
        "BrandTitle",
        "BrandHint",
        "BrandAuto",
        "BrandAutoHint",
        "BrandCircuitInternational",
        "BrandCircuitRussia",
        "BrandClose",
        "ResetForgotPassword",
        "ResetRequestTitle",
        "ResetRequestSubtitle",
        "ResetSendCode",
        "ResetSendFailed",
        "ResetResetTitle",
        "ResetResetSubtitle",
        "ResetCode",
        "ResetNewPassword",
        "ResetConfirmPassword",
        "ResetSubmit",
        "ResetResetFailed",
        "ResetPasswordMismatch",
        "ResetPasswordRequirements",
        "ResetSuccess",
        "ResetBackToSignIn",
        "DeviceCodeTitle",
        "DeviceCodeHint",
        "DeviceCodeExpiresIn",
        "DeviceCodeWaiting",
        "DeviceCodeExpired",
        "DeviceCodeRenew",
        "DeviceCodeDenied",
        "DeviceCodeRetry",
        "DeviceCodeUnavailable",
        "DeviceCodeRateLimited",
        "DeviceCodeFailed",
        "DeviceCodeHaveAdminCode",
        "CodeScanCamera",
        "CodeSignInWithPassword",
    };

    /// <summary>Key name constants for every string in this catalog.</summary>
    public static class Keys
    {
        /// <summary>
        /// These constants are compile-time values, so code in other assemblies that uses them
        /// copies the literal in at build time, and renaming a key means rebuilding those callers
        /// too. Each constant's value is exactly its own name, and the constants follow the same
        /// order as AllKeys, so the two lists can be checked against each other line by line.
        /// </summary>
        public const string SignIn = "SignIn";
        public const string SignOut = "SignOut";
        public const string Email = "Email";
        public const string Password = "Password";
        public const string InvalidCredentials = "InvalidCredentials";
        public const string SigningIn = "SigningIn";
        public const string NoNetwork = "NoNetwork";
        public const string Failed = "Failed";
        public const string Back = "Back";
        public const string Or = "Or";
        /// <summary>
        /// CodeTitle through CodeNotConnected form the Code group here. CodeScanCamera and
        /// CodeSignInWithPassword share the prefix but sit at the very end of the catalog, and
        /// AllKeys keeps them in that same place.
        /// </summary>
        public const string CodeTitle = "CodeTitle";
        public const string CodeLabel = "CodeLabel";
        public const string PinLabel = "PinLabel";
        public const string PinRequired = "PinRequired";
        public const string InvalidPin = "InvalidPin";
        public const string CodeExpired = "CodeExpired";
        public const string CodeNotFound = "CodeNotFound";
        public const string CodeNotConnected = "CodeNotConnected";
        /// <summary>
        /// The Social group begins with four plain provider labels. Several of the status keys
        /// after them take a provider or email argument in their accessors further down.
        /// </summary>
        public const string SocialGoogle = "SocialGoogle";
        public const string SocialApple = "SocialApple";
        public const string SocialYandex = "SocialYandex";
        public const string SocialSber = "SocialSber";
        public const string SocialCancelled = "SocialCancelled";
        public const string SocialFailed = "SocialFailed";
        public const string SocialUnavailable = "SocialUnavailable";
        public const string SocialNoAccount = "SocialNoAccount";
        public const string SocialLinkRequired = "SocialLinkRequired";
        public const string SocialLinked = "SocialLinked";
        public const string SocialLinkExpired = "SocialLinkExpired";
        public const string SocialInBrowser = "SocialInBrowser";
        public const string SocialEmailTaken = "SocialEmailTaken";
        /// <summary>
        /// Every registration key carries the Register prefix, including the Google ones.
        /// RegisterRegisterWithQr keeps the doubled word, and its accessor and AllKeys entry use
        /// the same spelling, so the doubled word is part of the key itself.
        /// </summary>
        public const string RegisterCreateAccount = "RegisterCreateAccount";
        public const string RegisterCreateAccountCta = "RegisterCreateAccountCta";
        public const string RegisterAlreadyHaveAccount = "RegisterAlreadyHaveAccount";
        public const string RegisterConfirmPassword = "RegisterConfirmPassword";
        public const string RegisterPasswordTooShort = "RegisterPasswordTooShort";
        public const string RegisterPasswordMismatch = "RegisterPasswordMismatch";
        public const string RegisterAgreeToTerms = "RegisterAgreeToTerms";
        public const string RegisterMustAgreeToTerms = "RegisterMustAgreeToTerms";
        public const string RegisterSignUp = "RegisterSignUp";
        public const string RegisterSignUpFailed = "RegisterSignUpFailed";
        public const string RegisterVerifyEmailTitle = "RegisterVerifyEmailTitle";
        public const string RegisterVerifyEmailHint = "RegisterVerifyEmailHint";
        public const string RegisterVerificationCode = "RegisterVerificationCode";
        public const string RegisterVerify = "RegisterVerify";
        public const string RegisterSignUpWithGoogle = "RegisterSignUpWithGoogle";
        public const string RegisterGoogleSignInFailed = "RegisterGoogleSignInFailed";
        public const string RegisterGoogleSignInCancelled = "RegisterGoogleSignInCancelled";
        public const string RegisterGoogleNoAccount = "RegisterGoogleNoAccount";
        public const string RegisterRegisterWithQr = "RegisterRegisterWithQr";
        public const string RegisterErrorCodeAlreadyUsed = "RegisterErrorCodeAlreadyUsed";
        public const string RegisterErrorInvalidCode = "RegisterErrorInvalidCode";
        public const string RegisterOrDivider = "RegisterOrDivider";
        /// <summary>
        /// The Brand keys are all plain text with no arguments. BrandCircuitInternational and
        /// BrandCircuitRussia are separate keys, each with its own accessor.
        /// </summary>
        public const string BrandTitle = "BrandTitle";
        public const string BrandHint = "BrandHint";
        public const string BrandAuto = "BrandAuto";
        public const string BrandAutoHint = "BrandAutoHint";
        public const string BrandCircuitInternational = "BrandCircuitInternational";
        public const string BrandCircuitRussia = "BrandCircuitRussia";
        public const string BrandClose = "BrandClose";
        /// <summary>
        /// ResetResetTitle, ResetResetSubtitle and ResetResetFailed repeat the word Reset after the
        /// group prefix. Lookups match the key exactly, so that spelling has to be kept wherever
        /// the key is used.
        /// </summary>
        public const string ResetForgotPassword = "ResetForgotPassword";
        public const string ResetRequestTitle = "ResetRequestTitle";
        public const string ResetRequestSubtitle = "ResetRequestSubtitle";
        public const string ResetSendCode = "ResetSendCode";
        public const string ResetSendFailed = "ResetSendFailed";
        public const string ResetResetTitle = "ResetResetTitle";
        public const string ResetResetSubtitle = "ResetResetSubtitle";
        public const string ResetCode = "ResetCode";
        public const string ResetNewPassword = "ResetNewPassword";
        public const string ResetConfirmPassword = "ResetConfirmPassword";
        public const string ResetSubmit = "ResetSubmit";
        public const string ResetResetFailed = "ResetResetFailed";
        public const string ResetPasswordMismatch = "ResetPasswordMismatch";
        public const string ResetPasswordRequirements = "ResetPasswordRequirements";
        public const string ResetSuccess = "ResetSuccess";
        public const string ResetBackToSignIn = "ResetBackToSignIn";
        /// <summary>
        /// In the DeviceCode group only DeviceCodeHint and DeviceCodeExpiresIn take arguments;
        /// their accessors pass a value under a placeholder name.
        /// </summary>
        public const string DeviceCodeTitle = "DeviceCodeTitle";
        public const string DeviceCodeHint = "DeviceCodeHint";
        public const string DeviceCodeExpiresIn = "DeviceCodeExpiresIn";
        public const string DeviceCodeWaiting = "DeviceCodeWaiting";
        public const string DeviceCodeExpired = "DeviceCodeExpired";
        public const string DeviceCodeRenew = "DeviceCodeRenew";
        public const string DeviceCodeDenied = "DeviceCodeDenied";
        public const string DeviceCodeRetry = "DeviceCodeRetry";
        public const string DeviceCodeUnavailable = "DeviceCodeUnavailable";
        public const string DeviceCodeRateLimited = "DeviceCodeRateLimited";
        public const string DeviceCodeFailed = "DeviceCodeFailed";
        public const string DeviceCodeHaveAdminCode = "DeviceCodeHaveAdminCode";
        /// <summary>
        /// These two Code keys follow the DeviceCode group rather than sitting beside CodeTitle.
        /// The accessors at the end of the class follow the same order.
        /// </summary>
        public const string CodeScanCamera = "CodeScanCamera";
        public const string CodeSignInWithPassword = "CodeSignInWithPassword";
    }

    /// <summary>Registers this catalog with the Garvora string coordinator on module load.</summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>
    /// Each accessor is an expression-bodied getter, so every read calls Table.Get again and
    /// nothing is cached in this class. The caller gets whatever Get returns at the moment of the
    /// read. The literal passed repeats the Keys constant of the same name instead of referring to
    /// it, so the two must be kept equal by hand.
    /// </summary>
    public static string SignIn => Table.Get("SignIn");

    public static string SignOut => Table.Get("SignOut");

    public static string Email => Table.Get("Email");

    public static string Password => Table.Get("Password");

    public static string InvalidCredentials => Table.Get("InvalidCredentials");

    public static string SigningIn => Table.Get("SigningIn");

    public static string NoNetwork => Table.Get("NoNetwork");

    public static string Failed => Table.Get("Failed");

    public static string Back => Table.Get("Back");

    public static string Or => Table.Get("Or");

    public static string CodeTitle => Table.Get("CodeTitle");

    public static string CodeLabel => Table.Get("CodeLabel");

    public static string PinLabel => Table.Get("PinLabel");

    public static string PinRequired => Table.Get("PinRequired");

    public static string InvalidPin => Table.Get("InvalidPin");

    public static string CodeExpired => Table.Get("CodeExpired");

    public static string CodeNotFound => Table.Get("CodeNotFound");

    /// <summary>
    /// CodeNotConnected is the only member that calls FormatPositional. Its single argument is
    /// passed by position rather than under a placeholder name, while every other formatted member
    /// passes name/value pairs. Example: CodeNotConnected(x) calls
    /// Table.FormatPositional("CodeNotConnected", x).
    /// </summary>
    public static string CodeNotConnected(object arg1) => Table.FormatPositional("CodeNotConnected", arg1);

    /// <summary>
    /// The four provider labels are plain lookups and take no argument, unlike SocialFailed and the
    /// other formatted Social members below.
    /// </summary>
    public static string SocialGoogle => Table.Get("SocialGoogle");

    public static string SocialApple => Table.Get("SocialApple");

    public static string SocialYandex => Table.Get("SocialYandex");

    public static string SocialSber => Table.Get("SocialSber");

    public static string SocialCancelled => Table.Get("SocialCancelled");

    /// <summary>
    /// The tuple ("provider", provider) pairs a placeholder name with the caller's value. Example:
    /// SocialFailed(p) calls Table.Format("SocialFailed", ("provider", p)). The parameter is typed
    /// object, so any value can be passed, and turning it into text is left to Format.
    /// </summary>
    public static string SocialFailed(object provider) => Table.Format("SocialFailed", ("provider", provider));

    /// <summary>
    /// Same shape as SocialFailed: one argument passed to Format under the placeholder name
    /// "provider".
    /// </summary>
    public static string SocialUnavailable(object provider) => Table.Format("SocialUnavailable", ("provider", provider));

    /// <summary>
    /// Takes an email rather than a provider and passes it to Format under the placeholder name
    /// "email".
    /// </summary>
    public static string SocialNoAccount(object email) => Table.Format("SocialNoAccount", ("email", email));

    /// <summary>
    /// The only accessor with two named arguments. Format receives ("email", email) and then
    /// ("provider", provider) for the single key SocialLinkRequired.
    /// </summary>
    public static string SocialLinkRequired(object email, object provider) => Table.Format("SocialLinkRequired", ("email", email), ("provider", provider));

    /// <summary>
    /// SocialLinked and the SocialLinkExpired accessor after it each pass a single "provider" pair,
    /// like SocialFailed.
    /// </summary>
    public static string SocialLinked(object provider) => Table.Format("SocialLinked", ("provider", provider));

    public static string SocialLinkExpired(object provider) => Table.Format("SocialLinkExpired", ("provider", provider));

    /// <summary>
    /// SocialInBrowser and SocialEmailTaken take no argument and are plain Get lookups, though they
    /// sit among formatted Social members.
    /// </summary>
    public static string SocialInBrowser => Table.Get("SocialInBrowser");

    public static string SocialEmailTaken => Table.Get("SocialEmailTaken");

    /// <summary>
    /// All Register accessors are plain Get lookups with no arguments. Any text that should vary,
    /// such as a length limit, comes only from what the table stores for the key.
    /// </summary>
    public static string RegisterCreateAccount => Table.Get("RegisterCreateAccount");

    public static string RegisterCreateAccountCta => Table.Get("RegisterCreateAccountCta");

    public static string RegisterAlreadyHaveAccount => Table.Get("RegisterAlreadyHaveAccount");

    public static string RegisterConfirmPassword => Table.Get("RegisterConfirmPassword");

    public static string RegisterPasswordTooShort => Table.Get("RegisterPasswordTooShort");

    public static string RegisterPasswordMismatch => Table.Get("RegisterPasswordMismatch");

    public static string RegisterAgreeToTerms => Table.Get("RegisterAgreeToTerms");

    public static string RegisterMustAgreeToTerms => Table.Get("RegisterMustAgreeToTerms");

    public static string RegisterSignUp => Table.Get("RegisterSignUp");

    public static string RegisterSignUpFailed => Table.Get("RegisterSignUpFailed");

    public static string RegisterVerifyEmailTitle => Table.Get("RegisterVerifyEmailTitle");

    public static string RegisterVerifyEmailHint => Table.Get("RegisterVerifyEmailHint");

    public static string RegisterVerificationCode => Table.Get("RegisterVerificationCode");

    public static string RegisterVerify => Table.Get("RegisterVerify");

    public static string RegisterSignUpWithGoogle => Table.Get("RegisterSignUpWithGoogle");

    public static string RegisterGoogleSignInFailed => Table.Get("RegisterGoogleSignInFailed");

    public static string RegisterGoogleSignInCancelled => Table.Get("RegisterGoogleSignInCancelled");

    public static string RegisterGoogleNoAccount => Table.Get("RegisterGoogleNoAccount");

    public static string RegisterRegisterWithQr => Table.Get("RegisterRegisterWithQr");

    public static string RegisterErrorCodeAlreadyUsed => Table.Get("RegisterErrorCodeAlreadyUsed");

    public static string RegisterErrorInvalidCode => Table.Get("RegisterErrorInvalidCode");

    public static string RegisterOrDivider => Table.Get("RegisterOrDivider");

    /// <summary>
    /// The Brand accessors are plain lookups. Each reads the table anew, like every property here.
    /// </summary>
    public static string BrandTitle => Table.Get("BrandTitle");

    public static string BrandHint => Table.Get("BrandHint");

    public static string BrandAuto => Table.Get("BrandAuto");

    public static string BrandAutoHint => Table.Get("BrandAutoHint");

    public static string BrandCircuitInternational => Table.Get("BrandCircuitInternational");

    public static string BrandCircuitRussia => Table.Get("BrandCircuitRussia");

    public static string BrandClose => Table.Get("BrandClose");

    /// <summary>
    /// The Reset accessors are plain lookups. ResetPasswordRequirements takes no argument either,
    /// so whatever it returns is exactly what Table.Get yields for that key.
    /// </summary>
    public static string ResetForgotPassword => Table.Get("ResetForgotPassword");

    public static string ResetRequestTitle => Table.Get("ResetRequestTitle");

    public static string ResetRequestSubtitle => Table.Get("ResetRequestSubtitle");

    public static string ResetSendCode => Table.Get("ResetSendCode");

    public static string ResetSendFailed => Table.Get("ResetSendFailed");

    public static string ResetResetTitle => Table.Get("ResetResetTitle");

    public static string ResetResetSubtitle => Table.Get("ResetResetSubtitle");

    public static string ResetCode => Table.Get("ResetCode");

    public static string ResetNewPassword => Table.Get("ResetNewPassword");

    public static string ResetConfirmPassword => Table.Get("ResetConfirmPassword");

    public static string ResetSubmit => Table.Get("ResetSubmit");

    public static string ResetResetFailed => Table.Get("ResetResetFailed");

    public static string ResetPasswordMismatch => Table.Get("ResetPasswordMismatch");

    public static string ResetPasswordRequirements => Table.Get("ResetPasswordRequirements");

    public static string ResetSuccess => Table.Get("ResetSuccess");

    public static string ResetBackToSignIn => Table.Get("ResetBackToSignIn");

    /// <summary>
    /// DeviceCodeTitle is a plain lookup; the two accessors after it are the only formatted ones in
    /// this group.
    /// </summary>
    public static string DeviceCodeTitle => Table.Get("DeviceCodeTitle");

    /// <summary>
    /// Passes the caller's value under the placeholder name "uri". Example: DeviceCodeHint(u) calls
    /// Table.Format("DeviceCodeHint", ("uri", u)).
    /// </summary>
    public static string DeviceCodeHint(object uri) => Table.Format("DeviceCodeHint", ("uri", uri));

    /// <summary>
    /// Passes the caller's value under "time" and formats it once per call. No state is kept here,
    /// so showing a different time means calling again with the new value.
    /// </summary>
    public static string DeviceCodeExpiresIn(object time) => Table.Format("DeviceCodeExpiresIn", ("time", time));

    /// <summary>
    /// From DeviceCodeWaiting through DeviceCodeHaveAdminCode the accessors are plain Get lookups
    /// with no arguments.
    /// </summary>
    public static string DeviceCodeWaiting => Table.Get("DeviceCodeWaiting");

    public static string DeviceCodeExpired => Table.Get("DeviceCodeExpired");

    public static string DeviceCodeRenew => Table.Get("DeviceCodeRenew");

    public static string DeviceCodeDenied => Table.Get("DeviceCodeDenied");

    public static string DeviceCodeRetry => Table.Get("DeviceCodeRetry");

    public static string DeviceCodeUnavailable => Table.Get("DeviceCodeUnavailable");

    public static string DeviceCodeRateLimited => Table.Get("DeviceCodeRateLimited");

    public static string DeviceCodeFailed => Table.Get("DeviceCodeFailed");

    public static string DeviceCodeHaveAdminCode => Table.Get("DeviceCodeHaveAdminCode");

    /// <summary>
    /// CodeScanCamera and CodeSignInWithPassword end the class as plain lookups, in the same order
    /// they have in AllKeys and Keys.
    /// </summary>
    public static string CodeScanCamera => Table.Get("CodeScanCamera");

    public static string CodeSignInWithPassword => Table.Get("CodeSignInWithPassword");

}
