using Garvora.Auth.Social;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Platform;

namespace Garvora.Auth.UI;

/// <summary>
/// Готовая сборка под Windows: секреты в DPAPI, вход в системном браузере.
/// Приложению остаётся назвать себя, завести «Войти через …» и рисовать
/// экраны из <see cref="AuthServices"/>.
/// </summary>
public static class GarvoraAuthApp
{
    /// <summary>
    /// Builds account services for one app from its name: data folders and protected secret storage
    /// are both keyed by it, so two apps with different names never share stored sign-in state.
    /// </summary>
    public static AuthServices Create(
        string app, SocialAppConfig social, ICoreLog? log = null)
    {
        // The layout is made first because the secret store is placed inside it and the services
        // receive the same instance.
        var layout = WindowsAppPaths.For(app);
        return AuthServices.Create(
            secrets: DpapiSecretStore.For(layout, app),
            layout: layout,
            social: social,
            openUrl: SystemBrowser.Open,
            log: log);
    }
}
