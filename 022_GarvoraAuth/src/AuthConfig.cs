using Garvora.Core.Config;

namespace Garvora.Auth;

/// <summary>Auth settings that are not per brand: the login-code endpoint tried first when the
/// code names no brand (the default brand's).</summary>
public static class AuthConfig
{
    public static string LoginCodeUrl => Brands.Default.LoginCodeUrl;
}
