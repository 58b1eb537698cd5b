namespace Garvora.Auth.Social;

/// <summary>AWS: серверный канал, путь /auth/google-register.</summary>
public interface IAwsSocialApi
{
    /// <summary>
    /// Returns true when the account already existed; a failed request throws IOException.
    /// </summary>
    Task<bool> RegisterAsync(SocialProvider provider, string idToken,
        string? name, CancellationToken ct = default);
}

/// <summary>Провайдер входа; имя в нижнем регистре — его wire-имя в путях.</summary>
public enum SocialProvider { Google }

/// <summary>Режим входа через провайдера; <c>Native</c> добавляет <c>mode=native</c> к запросу старта.</summary>
public enum SocialMode { Native, Web }

/// <summary>Способ входа: провайдер и режим.</summary>
public sealed record SocialMethod(SocialProvider Provider, SocialMode Mode);

/// <summary>Старт входа через провайдера; <c>null</c> из StartAsync = провайдер не настроен.</summary>
public sealed record YcSocialStart(string AuthorizeUrl, string State,
    string? CodeVerifier, string? Nonce, string? ClientId);
