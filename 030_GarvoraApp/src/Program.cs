using System.IO;
using System.Windows;
using Garvora.Auth.Social;
using Garvora.Auth.UI;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;

namespace Garvora.App;

/// <summary>
/// The program's start: one instance per user (a second one hands its arguments, such as a social
/// sign-in callback, to the first), the WPF application, the Garvora theme with the stored UI
/// preferences, the signed-in session, and the mode picker (<see cref="AppShell"/>).
/// </summary>
public static class Program
{
    private const string Surface = "app";

    [STAThread]
    public static void Main(string[] args)
    {
        using var relay = new ActivationRelay(Surface);
        if (!relay.IsPrimary)
        {
            relay.Forward(args);
            return;
        }
        ProtocolRegistration.EnsureForCurrentUser(Surface, "Garvora");

        var layout = WindowsAppPaths.For("App");
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var preferences = new UiPreferencesStore(Path.Combine(layout.Root, UiPreferencesStore.FileName));
        GarvoraTheme.Install(app, preferences.Load());
        GarvoraLanguage.Persist = code => preferences.Save(GarvoraTheme.Preferences with { Language = code });

        var auth = GarvoraAuthApp.Create("App", new SocialAppConfig(Surface, PushContract.Protocol(Surface)));
        auth.Sessions.RestoreAsync().GetAwaiter().GetResult();
        var shell = new AppShell(layout, auth);
        relay.Listen(forwarded => app.Dispatcher.BeginInvoke(() => shell.Activated(forwarded)));
        shell.Activated(args);
        app.Run(shell.Window);
    }
}
