namespace Garvora.Auth.Social;

/// <summary>The app's identity as the social sign-in sees it: the broker app id sent to the AWS
/// sign-in page, and the scheme its callback comes back on.</summary>
public sealed record SocialAppConfig(string BrokerAppId, string Scheme);
