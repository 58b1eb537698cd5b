/*
 * Declares social providers and modes, an AWS-side call registering a provider ID token with a
 * name, and a second API that starts and finishes provider flows and links a ticket using an
 * access token.
 */
using Garvora.Auth.Contour;
using Garvora.Core.Config;

namespace Garvora.Auth.Social;

public enum SocialProvider
{
    Google, Apple, Yandex, Sber, Vk, Gosuslugi,
}

public enum SocialMode { Native, Web }

public interface IAwsSocialApi
{
    Task<bool> RegisterAsync(SocialProvider provider, string idToken, string name, CancellationToken ct = default);
}

public interface IYcSocialApi
{
    Task<YcSocialStart?> StartAsync(SocialProvider provider, SocialMode mode, string redirectUri, CancellationToken ct = default);
    Task<YcSocialFinish?> FinishAsync(SocialProvider provider, IReadOnlyDictionary<string, string> fields, CancellationToken ct = default);
    Task<LinkResult> LinkAsync(string accessToken, string ticket, CancellationToken ct = default);
}
