namespace Garvora.Auth.Social;

/// <summary>Способ входа: провайдер и режим.</summary>
public sealed record SocialMethod(SocialProvider Provider, SocialMode Mode);

/// <summary>Старт входа через провайдера; <c>null</c> из StartAsync = провайдер не настроен.</summary>
public sealed record YcSocialStart(string AuthorizeUrl, string State,
    string? CodeVerifier, string? Nonce, string? ClientId);
