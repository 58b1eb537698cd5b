using System.Diagnostics;

namespace Garvora.Auth.UI;

/// <summary>
/// Открытие входа Google/Apple в обычном браузере — без WebView2 и без
/// NuGet-зависимости.
///
/// Открывает только <c>https://</c>: редирект моста и есть тот адрес.
/// <c>UseShellExecute</c> отдаёт ссылку браузеру по умолчанию.
/// </summary>
public static class SystemBrowser
{
    public static bool Open(string url)
    {
        // Anything other than a secure link is refused before reaching the shell, so a plain http
        // or file path is never opened; the check ignores letter case.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // The returned process handle is only disposed, never awaited: the browser keeps
            // running after this returns.
            using var process = Process.Start(
                new ProcessStartInfo(url) { UseShellExecute = true });
            // True means the shell accepted the link, not that sign-in finished in the browser.
            return true;
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Браузера нет или запуск запрещён политикой — не падаем.
            return false;
        }
    }
}
