/*
 * Turns the state kinds that the WPF-free auth screen reports into Russian strings for the sign-in
 * dialog. Every member is a static, stateless lookup. ProviderName supplies the display name that
 * the social message texts and the linked notice insert. Countdown formats the remaining time for
 * the device-code status line. A null result means the dialog has nothing to show for that state.
 */
using Garvora.Auth.Screens;
using Garvora.Auth.Social;
using Garvora.Auth.UI.Strings;
using Garvora.Core.Config;
using Garvora.UI.Strings;

namespace Garvora.Auth.UI;

/// <summary>
/// Presentation chrome for the sign-in dialog: the WPF-free <see cref="AuthScreen"/>
/// carries a *kind* for every state the dialog can land in; this maps them to
/// Russian copy.
/// </summary>
public static class SignInTexts
{
    /// <summary>The provider's human name; empty when there is no provider, the
    /// <see cref="SocialProviders"/> wire name for providers without one here.</summary>
    public static string ProviderName(SocialProvider? p) => p switch
    {
        SocialProvider.Google => "Google",
        SocialProvider.Apple => "Apple",
        SocialProvider.Yandex => "Yandex ID",
        SocialProvider.Sber => "Sber ID",
        _ => p is SocialProvider known ? SocialProviders.Wire(known) : "",
    };

    /// <summary>
    /// The Yc circuit wins whatever the storage region is. For any other circuit, the regional text
    /// is chosen only when StorageRegion equals "eu-central-1" exactly, using ordinal,
    /// case-sensitive equality. Anything else, including a null region, falls through to the
    /// international text.
    /// </summary>
    public static string BrandCircuitOf(BrandInfo b) => b.Circuit switch
    {
        BrandCircuit.Yc => SignInStrings.BrandCircuitRussia,
        _ when b.StorageRegion == "eu-central-1" => SignInStrings.BrandCircuitRegional,
        _ => SignInStrings.BrandCircuitInternational,
    };

    /// <summary>
    /// Unlike ProviderName, this takes a non-null provider. A provider without a localised caption
    /// gets its raw wire name as the button label.
    /// </summary>
    public static string ButtonOf(SocialProvider p) => p switch
    {
        SocialProvider.Google => SignInStrings.SocialGoogle,
        SocialProvider.Apple => SignInStrings.SocialApple,
        SocialProvider.Yandex => SignInStrings.SocialYandex,
        SocialProvider.Sber => SignInStrings.SocialSber,
        _ => SocialProviders.Wire(p),
    };

    /// <summary>
    /// None yields null, meaning no message. Any kind not listed falls back to the generic Failed
    /// text, so adding a kind without mapping it still shows something. Null Arg and Email values
    /// are replaced with "" before being formatted into a string.
    /// </summary>
    public static string Of(SignInMessage m)
    {
        // This is computed once for every kind, though only the social texts use it. With no
        // provider it is "", so SocialFailed and the other social texts receive an empty name.
        string provider = ProviderName(m.Provider);
        // For RegisterSignUp, the text is chosen by the server's Detail code rather than the kind.
        // "code_expired" reuses the same string as the CodeExpired kind. A null or unknown code
        // gives RegisterSignUpFailed.
        return m.Kind switch
        {
            SignInMessageKind.None => null,
            SignInMessageKind.InvalidCredentials => SignInStrings.InvalidCredentials,
            SignInMessageKind.NoNetwork => SignInStrings.NoNetwork,
            SignInMessageKind.Failed => SignInStrings.Failed,
            SignInMessageKind.TotpWrong => AuthStrings.TotpWrongCode,
            SignInMessageKind.TotpExpired => AuthStrings.TotpExpired,
            SignInMessageKind.TotpNoNetwork => AuthStrings.TotpNoNetwork,
            SignInMessageKind.TotpFailed => AuthStrings.TotpFailed,
            SignInMessageKind.PinRequired => SignInStrings.PinRequired,
            SignInMessageKind.InvalidPin => SignInStrings.InvalidPin,
            SignInMessageKind.CodeExpired => SignInStrings.CodeExpired,
            SignInMessageKind.CodeNotFound => SignInStrings.CodeNotFound,
            SignInMessageKind.CodeNotConnected => SignInStrings.CodeNotConnected(m.Arg ?? ""),
            SignInMessageKind.RegisterMustAgreeToTerms => SignInStrings.RegisterMustAgreeToTerms,
            SignInMessageKind.RegisterPasswordTooShort => SignInStrings.RegisterPasswordTooShort,
            SignInMessageKind.RegisterPasswordMismatch => SignInStrings.RegisterPasswordMismatch,
            SignInMessageKind.RegisterSignUp => m.Detail switch
            {
                "email_taken" => RecoveryStrings.EmailTaken,
                "weak_password" => SignInStrings.ResetPasswordRequirements,
                "code_wrong" => SignInStrings.RegisterErrorInvalidCode,
                "code_expired" => SignInStrings.CodeExpired,
                "busy" => RecoveryStrings.Busy,
                "invalid" => RecoveryStrings.Invalid,
                _ => SignInStrings.RegisterSignUpFailed,
            },
            SignInMessageKind.ResetPasswordRequirements => SignInStrings.ResetPasswordRequirements,
            SignInMessageKind.ResetSendFailed => SignInStrings.ResetSendFailed,
            SignInMessageKind.ResetResetFailed => SignInStrings.ResetResetFailed,
            SignInMessageKind.DeviceCodeUnavailable => SignInStrings.DeviceCodeUnavailable,
            SignInMessageKind.DeviceCodeRateLimited => SignInStrings.DeviceCodeRateLimited,
            SignInMessageKind.DeviceCodeFailed => SignInStrings.DeviceCodeFailed,
            SignInMessageKind.SocialCancelled => SignInStrings.SocialCancelled,
            SignInMessageKind.SocialFailed => SignInStrings.SocialFailed(provider),
            SignInMessageKind.SocialUnavailable => SignInStrings.SocialUnavailable(provider),
            SignInMessageKind.SocialNoAccount
                => SignInStrings.SocialNoAccount(m.Email ?? ""),
            SignInMessageKind.SocialLinkRequired
                => SignInStrings.SocialLinkRequired(m.Email ?? "", provider),
            SignInMessageKind.SocialLinkExpired => SignInStrings.SocialLinkExpired(provider),
            SignInMessageKind.SocialEmailTaken => SignInStrings.SocialEmailTaken,
            _ => SignInStrings.Failed,
        };
    }

    /// <summary>The device-code path's status line.</summary>
    public static string Of(DeviceCodeState state, int secondsLeft) => state switch
    {
        DeviceCodeState.WaitingForApproval => SignInStrings.DeviceCodeExpiresIn(Countdown(secondsLeft)),
        DeviceCodeState.Expired => SignInStrings.DeviceCodeExpired,
        DeviceCodeState.Denied => SignInStrings.DeviceCodeDenied,
        _ => null,
    };

    /// <summary>"Запросить новый код" once the code expires; "Повторить попытку"
    /// otherwise.</summary>
    public static string DeviceCodeAction(DeviceCodeState state) =>
        state == DeviceCodeState.Expired
            ? SignInStrings.DeviceCodeRenew
            : SignInStrings.DeviceCodeRetry;

    /// <summary><c>"M:SS"</c> — the expiry countdown. Seconds are clamped at zero.</summary>
    public static string Countdown(int seconds)
    {
        // Without the clamp, C# integer division and remainder keep the sign, so -65 would format
        // as "-1:-05".
        seconds = Math.Max(0, seconds);
        // Minutes are not wrapped into hours. For example, 125 gives "2:05", 59 gives "0:59", and
        // 3600 gives "60:00".
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>
    /// Only SocialLinked uses the provider, through ProviderName, so a null provider yields an
    /// empty name in that text. Any notice not listed returns null, meaning no notice is shown.
    /// </summary>
    public static string Of(SignInNotice n, SocialProvider? provider) => n switch
    {
        SignInNotice.ResetSuccess => SignInStrings.ResetSuccess,
        SignInNotice.SocialInBrowser => SignInStrings.SocialInBrowser,
        SignInNotice.SocialLinked => SignInStrings.SocialLinked(ProviderName(provider)),
        _ => null,
    };
}
