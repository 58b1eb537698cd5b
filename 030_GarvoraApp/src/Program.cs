using System.IO;
using System.Windows;
using Garvora.Core.Platform;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;

namespace Garvora.App;

/// <summary>
/// The program's start: creates the WPF application, installs the Garvora theme with the stored UI
/// preferences, and shows the mode picker (<see cref="AppShell"/>).
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        var layout = AppDataLayout.For(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "App").Ensure();
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var preferences = new UiPreferencesStore(Path.Combine(layout.Root, UiPreferencesStore.FileName));
        GarvoraTheme.Install(app, preferences.Load());
        GarvoraLanguage.Persist = code => preferences.Save(GarvoraTheme.Preferences with { Language = code });
        var shell = new AppShell(layout);
        app.Run(shell.Window);
    }
}
