namespace Garvora.Auth.Social;

/// <summary>
/// The AWS social-login auth port.
/// </summary>
public interface IAwsSocialApi
{
    /// <summary>True once the person has an owner account.</summary>
    Task<bool> RegisterAsync(SocialProvider provider, string idToken, string? name, CancellationToken ct = default);
}

/// <summary>The YC social-login auth port (start, finish, link).</summary>
public interface IYcSocialApi
{
    /// <summary>
    /// Mode picks a native or a web flow; redirectUri is where the provider returns after web
    /// sign-in.
    /// </summary>
    Task<YcSocialStart> StartAsync(SocialProvider provider, SocialMode mode, string redirectUri, CancellationToken ct = default);
    /// <summary>
    /// Fields are the values the provider returned.
    /// </summary>
    Task<YcSocialFinish> FinishAsync(SocialProvider provider, IReadOnlyDictionary<string, string> fields, CancellationToken ct = default);
    /// <summary>
    /// The ticket may be null.
    /// </summary>
    Task<LinkResult> LinkAsync(string accessToken, string? ticket, CancellationToken ct = default);
}

/// <summary>
/// How the social sign-in is presented to the user.
/// </summary>
public enum SocialMode
{
    Native,
    Web,
}

/// <summary>
/// Social sign-in providers offered.
/// </summary>
public enum SocialProvider
{
    Google,
    Apple,
    Yandex,
    Sber,
    Vk,
    Gosuslugi,
}
