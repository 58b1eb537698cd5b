/*
 * Turns the codes that the sign-in flow reports (message kinds, notices, device-code states,
 * providers) into display text taken from the string tables. ProviderName supplies the provider
 * name for the provider-specific messages and for the "linked" notice. Countdown formats the time
 * left for the device-code waiting line. An unknown provider falls back to its
 * SocialProviders.Wire form, and an unknown message kind falls back to the generic failure text.
 */
using Garvora.Auth.Screens;
using Garvora.Auth.Social;
using Garvora.Auth.UI.Strings;
using UiAuth = Garvora.UI.Strings.AuthStrings;

namespace Garvora.Auth.UI;

/// <summary>
/// Сообщения входа → тексты. Протокол шлёт коды, тексты живут здесь.
/// </summary>
public static class SignInTexts
{
    /// <summary>Код провайдера → понятное имя.</summary>
    public static string ProviderName(SocialProvider? p) => p switch
    {
        null => "",
        SocialProvider.Google => "Google",
        SocialProvider.Apple => "Apple",
        SocialProvider.Yandex => "Yandex ID",
        SocialProvider.Sber => "Sber ID",
        _ => SocialProviders.Wire(p.Value),
    };

    /// <summary>
    /// Unlike ProviderName, this returns the button labels from the string table, and it takes a
    /// non-null provider. An unlisted provider gets its wire code as a bare label.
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
    /// A message of kind None yields null even though the return type is non-nullable, so callers
    /// have to read a null result as "show nothing".
    /// </summary>
    public static string Of(SignInMessage m)
    {
        // The name is worked out once for every kind, even when the kind does not use it. A null
        // provider gives an empty name rather than a placeholder.
        var name = ProviderName(m.Provider);
        // A missing Arg or Email becomes an empty string before it is inserted into a template.
        // RegisterSignUpFailed shows the server's Detail when it has visible text, and the stock
        // text only when Detail is null, empty or whitespace.
        return m.Kind switch
        {
            SignInMessageKind.None => null!,
            SignInMessageKind.InvalidCredentials => SignInStrings.InvalidCredentials,
            SignInMessageKind.NoNetwork => SignInStrings.NoNetwork,
            SignInMessageKind.Failed => SignInStrings.Failed,
            SignInMessageKind.TotpWrongCode => UiAuth.TotpWrongCode,
            SignInMessageKind.TotpExpired => UiAuth.TotpExpired,
            SignInMessageKind.TotpNoNetwork => UiAuth.TotpNoNetwork,
            SignInMessageKind.TotpFailed => UiAuth.TotpFailed,
            SignInMessageKind.PinRequired => SignInStrings.PinRequired,
            SignInMessageKind.InvalidPin => SignInStrings.InvalidPin,
            SignInMessageKind.CodeExpired => SignInStrings.CodeExpired,
            SignInMessageKind.CodeNotFound => SignInStrings.CodeNotFound,
            SignInMessageKind.CodeNotConnected => SignInStrings.CodeNotConnected(m.Arg ?? ""),
            SignInMessageKind.RegisterMustAgreeToTerms => SignInStrings.RegisterMustAgreeToTerms,
            SignInMessageKind.RegisterPasswordTooShort => SignInStrings.RegisterPasswordTooShort,
            SignInMessageKind.RegisterPasswordMismatch => SignInStrings.RegisterPasswordMismatch,
            SignInMessageKind.RegisterSignUpFailed => string.IsNullOrWhiteSpace(m.Detail)
                ? SignInStrings.RegisterSignUpFailed : m.Detail,
            SignInMessageKind.ResetPasswordRequirements => SignInStrings.ResetPasswordRequirements,
            SignInMessageKind.ResetSendFailed => SignInStrings.ResetSendFailed,
            SignInMessageKind.ResetResetFailed => SignInStrings.ResetResetFailed,
            SignInMessageKind.SocialCancelled => SignInStrings.SocialCancelled,
            SignInMessageKind.SocialFailed => SignInStrings.SocialFailed(name),
            SignInMessageKind.SocialUnavailable => SignInStrings.SocialUnavailable(name),
            SignInMessageKind.SocialNoAccount => SignInStrings.SocialNoAccount(m.Email ?? ""),
            SignInMessageKind.SocialLinkRequired =>
                SignInStrings.SocialLinkRequired(m.Email ?? "", name),
            SignInMessageKind.SocialLinkExpired => SignInStrings.SocialLinkExpired(name),
            SignInMessageKind.SocialEmailTaken => SignInStrings.SocialEmailTaken,
            SignInMessageKind.DeviceCodeUnavailable => SignInStrings.DeviceCodeUnavailable,
            SignInMessageKind.DeviceCodeRateLimited => SignInStrings.DeviceCodeRateLimited,
            SignInMessageKind.DeviceCodeFailed => SignInStrings.DeviceCodeFailed,
            _ => SignInStrings.Failed,
        };
    }

    /// <summary>Строка под кодом устройства: ожидание или итог, если попытка не удалась.</summary>
    public static string? Of(DeviceCodeState state, int secondsLeft) => state switch
    {
        DeviceCodeState.Waiting => SignInStrings.DeviceCodeExpiresIn(Countdown(secondsLeft)),
        DeviceCodeState.Expired => SignInStrings.DeviceCodeExpired,
        DeviceCodeState.Denied => SignInStrings.DeviceCodeDenied,
        _ => null,
    };

    /// <summary>Подпись кнопки под неудачу: по истечении кода — завести его заново, иначе повторить.</summary>
    public static string DeviceCodeAction(DeviceCodeState state) => state == DeviceCodeState.Expired
        ? SignInStrings.DeviceCodeRenew
        : SignInStrings.DeviceCodeRetry;

    /// <summary>Секунды считаем на клиенте, так что склейку оставляем здесь.</summary>
    public static string Countdown(int seconds)
    {
        // Clamping keeps a late tick from printing a negative time: -5 becomes 0, which shows as
        // "0:00".
        seconds = Math.Max(0, seconds);
        // Minutes are not capped at an hour, and seconds are padded to two digits. For example,
        // 125 gives "2:05" and 3600 gives "60:00".
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>
    /// The provider is used only for SocialLinked, so other notices ignore it. Any notice not
    /// listed here returns null, which leaves no notice line.
    /// </summary>
    public static string? Of(SignInNotice n, SocialProvider? provider) => n switch
    {
        SignInNotice.ResetSuccess => SignInStrings.ResetSuccess,
        SignInNotice.SocialInBrowser => SignInStrings.SocialInBrowser,
        SignInNotice.SocialLinked => SignInStrings.SocialLinked(ProviderName(provider)),
        _ => null,
    };
}
