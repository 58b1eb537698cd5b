using System.IO;
using System.Net.Http;
using System.Windows;
using Garvora.Auth.Social;
using Garvora.Auth.UI;
using Garvora.Core.Config;
using Garvora.Courier.Core;
using Garvora.Core.Telemetry;
using Garvora.Core.Update;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;

namespace Garvora.App;

/// <summary>
/// The program's start: one instance per user (a second one hands its arguments, such as a social
/// sign-in callback, to the first), the WPF application, the Garvora theme with the stored UI
/// preferences, error telemetry, the self-update channel, the signed-in session, and the mode picker
/// (<see cref="AppShell"/>).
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
        ProtocolRegistration.EnsureForCurrentUser(CourierLaunchLink.Surface, "Garvora");

        var layout = WindowsAppPaths.For("App");
        var http = new HttpClient();
        var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0";
        var telemetry = new ErrorTelemetry(new ErrorTelemetryOptions
        {
            Product = Surface, Version = version, Platform = "windows",
            PendingDirectory = Path.Combine(layout.Root, "telemetry"),
        }, new HttpTelemetryTransport(http));
        telemetry.InstallGlobalHandlers();
        // Reports a crash left on disk (it could not send them then) go once at start.
        _ = telemetry.SendPendingAsync();

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        IUpdateChannel channel = InstallChannels.SelfUpdates(InstallChannels.Classify(WindowsAppPaths.Package().FamilyName))
            ? new CdnUpdateChannel(http, () => SessionBrand.Shared.Current.CdnBase, Surface, Path.Combine(layout.Root, "updates"))
            : new NoUpdateChannel("package");
        var update = new UpdateController(channel, version, new UpdateAttemptNote(Path.Combine(layout.Root, "update-attempt.json")));
        update.CloseRequested += () => app.Dispatcher.BeginInvoke(() => app.Shutdown());
        var preferences = new UiPreferencesStore(Path.Combine(layout.Root, UiPreferencesStore.FileName));
        GarvoraTheme.Install(app, preferences.Load());
        GarvoraLanguage.Persist = code => preferences.Save(GarvoraTheme.Preferences with { Language = code });

        var auth = GarvoraAuthApp.Create("App", new SocialAppConfig(Surface, PushContract.Protocol(Surface)));
        auth.Sessions.RestoreAsync().GetAwaiter().GetResult();
        var shell = new AppShell(layout, auth, update);
        relay.Listen(forwarded => app.Dispatcher.BeginInvoke(() => shell.Activated(forwarded)));
        shell.Activated(args);
        app.Run(shell.Window);
    }
}
