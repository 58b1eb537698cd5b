/*
 * Writes and removes per-user registry entries under HKCU so that the current executable opens
 * URLs. EnsureForCurrentUser registers one protocol key derived from a surface.
 * EnsureUrlAssociations writes a progId class key, a capabilities key that maps schemes to that
 * progId, and a RegisteredApplications value that points at the capabilities key.
 * RemoveUrlAssociations deletes those same three pieces.
 */
using Microsoft.Win32;
using Garvora.Core.Net;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Регистрация URL-протокола пользователя для неupackaged процесса — packaged ставит
/// манифест пакета, сюда вызов не относится.
/// </summary>
public static class ProtocolRegistration
{
    /// <summary>
    /// HKCU\Software\Classes\{protocol}\shell\open\command =
    /// "{exe}" "%1". Идемпотентен: повторная перезапись рассчитана на каждый запуск,
    /// чтобы обновлённый путь подхватывался без переустановки.
    /// </summary>
    public static void EnsureForCurrentUser(string surface, string displayName, string? exePath = null)
    {
        var protocol = PushContract.Protocol(surface);
        // An explicit exePath wins, then the running process path; if both are null, this throws
        // before any registry write.
        var exe = exePath ?? Environment.ProcessPath ??
                  throw new InvalidOperationException("нет пути процесса");
        using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + protocol)!;
        root.SetValue("", "URL:" + displayName);
        // The empty "URL Protocol" value is what marks the class key as a URL scheme handler for
        // Windows.
        root.SetValue("URL Protocol", "");
        using var cmd = root.CreateSubKey(@"shell\open\command")!;
        // Quoting both parts keeps paths and URLs with spaces as single arguments, for example
        // "C:\A B\app.exe" "x:y".
        cmd.SetValue("", "\"" + exe + "\" \"%1\"");
    }

    /// <summary>
    /// Регистрация progId как обработчика URL-схем и приложения в RegisteredApplications
    /// текущего пользователя. Идемпотентна и повторяется на каждом запуске.
    /// </summary>
    public static void EnsureUrlAssociations(string progId, string appName, string description,
        string capabilitiesKey, IEnumerable<string> schemes, string? exePath = null)
    {
        var exe = exePath ?? Environment.ProcessPath ??
                  throw new InvalidOperationException("нет пути процесса");
        using (var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId)!)
        {
            root.SetValue("", "URL:" + appName);
            root.SetValue("URL Protocol", "");
            // The ",0" suffix selects the first icon resource in the executable.
            using (var icon = root.CreateSubKey(@"DefaultIcon")!) icon.SetValue("", "\"" + exe + "\",0");
            using var cmd = root.CreateSubKey(@"shell\open\command")!;
            cmd.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        using (var caps = Registry.CurrentUser.CreateSubKey(capabilitiesKey)!)
        {
            caps.SetValue("ApplicationName", appName);
            caps.SetValue("ApplicationDescription", description);
            using var ua = caps.CreateSubKey(@"URLAssociations")!;
            // A repeated scheme just rewrites the same value with the same progId.
            foreach (var scheme in schemes) ua.SetValue(scheme, progId);
        }
        using var reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")!;
        // The value is named after appName and holds the capabilities key path, so both must match
        // what RemoveUrlAssociations receives.
        reg.SetValue(appName, capabilitiesKey);
    }

    /// <summary>Снятие ассоциаций, записанных <see cref="EnsureUrlAssociations"/>.</summary>
    public static void RemoveUrlAssociations(string progId, string appName, string capabilitiesKey)
    {
        // Missing keys are ignored, so removal also succeeds when nothing was registered.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + progId, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(capabilitiesKey, throwOnMissingSubKey: false);
        using var reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", writable: true);
        // OpenSubKey returns null when the key is absent, and the call is then skipped.
        reg?.DeleteValue(appName, throwOnMissingValue: false);
    }
}
