using Garvora.Auth.Social;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Platform;

namespace Garvora.Auth.UI;

/// <summary>
/// Единственное, что кладётся на приложение, для auth-UI —
/// <c>GarvoraAuthApp.Create(App.Name, SocialConfig)</c>. DPAPI-хранилище секретов
/// приложения, открыватель — системный браузер.
/// </summary>
public static class GarvoraAuthApp
{
    public static AuthServices Create(string app, SocialAppConfig social, ICoreLog? log = null)
    {
        // One layout feeds both the DPAPI secret store and the services, so secrets and app data
        // share the same per-app paths.
        AppDataLayout d = WindowsAppPaths.For(app);
        return AuthServices.Create(DpapiSecretStore.For(d, app), d, social, SystemBrowser.Open, log);
    }
}
