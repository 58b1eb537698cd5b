using System.Globalization;
using Garvora.Core.Support;

namespace Garvora.Core.SupportDiag;

/// <summary>
/// Обёртка любого <see cref="ICoreLog"/>: пишет во внутренний лог и, если
/// диагностика включена, дублирует запись в журнал <see cref="DiagJournal"/>.
/// </summary>
public sealed class DiagJournalLog : ICoreLog
{
    public DiagJournalLog(ICoreLog inner) => Inner = inner;

    public ICoreLog Inner { get; }

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        // The inner log is written first and regardless of diagnostics, so a journal failure
        // cannot lose the entry.
        Inner.Write(level, category, message, error);
        // Без включённой диагностики — только внутренний лог.
        if (!DiagJournal.Enabled) return;
        try
        {
            // The original category stays in the message text because CategoryOf may collapse it
            // into a coarser journal category.
            DiagJournal.Log(DiagJournal.CategoryOf(category, level), DiagJournal.LevelOf(level), $"[{category}] {message}",
                error is null ? null : new Dictionary<string, object?>
                {
                    ["error"] = error.GetType().Name,
                    ["message"] = error.Message,
                });
            DiagJournal.Line(string.Create(CultureInfo.InvariantCulture,
                $"{DateTimeOffset.Now:O} {level} [{category}] {message}{(error is null ? "" : $" — {error.GetType().Name}: {error.Message}")}"));
        }
        catch (Exception) { }
    }
}
