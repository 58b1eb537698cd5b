using System.Globalization;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.Tasks;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;

namespace Garvora.Tsd.UI.Tasks;

/// <summary>
/// Görev panellerini komut tablosuna bağlar ve ortak metinleri verir.
/// </summary>
[TsdUiModule]
public static class TasksScreens
{
    /// <summary>Görev paneli <c>tasks</c> kimliğiyle kaydedilir.</summary>
    public static void Register(OperationRegistry registry)
    {
        // The tasks id is the key the shell looks up; the factory runs per context, so every open
        // gives a fresh panel.
        registry.RegisterPanel(
            "tasks",
            "TSD-15",
            ctx => new TasksPanel(ctx));
    }

    /// <summary>Türe göre insan etiketi.</summary>
    public static string KindLabel(TsdTaskKind kind) =>
        kind == TsdTaskKind.Recount
            ? TasksStrings.KindRecount
            : LookupUi.OpTitle(TaskRouting.OperationOf(kind));

    /// <summary>Ortak saat biçimlendirici.</summary>
    internal static string Time(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture);

    /// <summary>
    /// Both helpers turn epoch milliseconds into local time; with dd.MM, 1700000000000 shows as
    /// 14.11 plus the hour, which depends on the local zone.
    /// </summary>
    internal static string DateTime(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
}
