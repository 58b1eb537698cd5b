/*
 * Holds the English and Russian text for the personalization panel and its sync problem card, each
 * set built once as a static record that also carries its FormStrings. ForLanguage picks a set
 * from a language tag by its first subtag after trimming; for example " ru-RU" splits to " ru",
 * which trims to "ru" and gives Russian. Callers look up a problem's title and reason by
 * ProblemCode, and a button label by the action it offers.
 */
using System.Collections.Generic;

namespace Garvora.UiPersonalization;

/// Every user-visible string of the view panel and its problem card, plus the form's
/// <see cref="FormStrings"/> in the same language. Title and reason cover every
/// <see cref="ProblemCode"/>; a fix without a label shows no button.
public sealed record PersonalizationStrings(
    string PanelTitle,
    string CustomizedNote,
    string Reset,
    string ResetHint,
    string SyncTitle,
    string SyncHint,
    string Ready,
    string LocalOnly,
    IReadOnlyDictionary<ProblemCode, string> ProblemTitle,
    IReadOnlyDictionary<ProblemCode, string> ProblemReason,
    IReadOnlyDictionary<ProblemFix, string> Fix,
    FormStrings Form)
{
    /// <summary>Only the primary subtag counts: "ru", "ru-RU" and "RU_ru" give Russian; anything
    /// else, null included, gives English.</summary>
    public static PersonalizationStrings ForLanguage(string? lang) =>
        (lang ?? "").Split('-', '_')[0].Trim().ToLowerInvariant() == "ru" ? Ru : En;

    /// <summary>
    /// The English set. CustomizedNote holds a literal "{preset}" token that nothing here fills in;
    /// the third dictionary labels only SignIn, Retry and UpdateApp, so any other action gets no
    /// button.
    /// </summary>
    public static readonly PersonalizationStrings En = new(
        "How it looks",
        "Your view differs from the \"{preset}\" preset.",
        "Reset to preset",
        "Only this window's view is reset.",
        "Sync my view",
        "Keep this view on your other devices",
        "Synced",
        "Saved on this device only",
        new Dictionary<ProblemCode, string>
        {
            [ProblemCode.IdentityRequired] = "Sign in to sync",
            [ProblemCode.AppNotServed] = "Sync is not available",
            [ProblemCode.Offline] = "No connection",
            [ProblemCode.SchemaUnsupported] = "Update needed",
            [ProblemCode.Denied] = "Access denied",
            [ProblemCode.Conflict] = "Changed elsewhere",
        },
        new Dictionary<ProblemCode, string>
        {
            [ProblemCode.IdentityRequired] = "Your view is kept on this device until you sign in.",
            [ProblemCode.AppNotServed] = "This app does not sync views yet; your view is kept on this device.",
            [ProblemCode.Offline] = "Your changes are kept and will be sent when the connection is back.",
            [ProblemCode.SchemaUnsupported] = "Your saved view was made by a newer version of the app.",
            [ProblemCode.Denied] = "Your session no longer allows saving this view.",
            [ProblemCode.Conflict] = "Your view was changed on another device.",
        },
        new Dictionary<ProblemFix, string>
        {
            [ProblemFix.SignIn] = "Sign in",
            [ProblemFix.Retry] = "Try again",
            [ProblemFix.UpdateApp] = "Update the app",
        },
        FormStrings.En);

    /// <summary>
    /// The Russian set, with the same keys in every dictionary as En, so a lookup that works for
    /// one language also works for the other.
    /// </summary>
    public static readonly PersonalizationStrings Ru = new(
        "Внешний вид",
        "Ваш вид отличается от набора «{preset}».",
        "Вернуть набор",
        "Сбрасывается вид только этого окна.",
        "Синхронизировать вид",
        "Этот вид будет и на других ваших устройствах",
        "Синхронизировано",
        "Сохранено только на этом устройстве",
        new Dictionary<ProblemCode, string>
        {
            [ProblemCode.IdentityRequired] = "Войдите, чтобы синхронизировать",
            [ProblemCode.AppNotServed] = "Синхронизация недоступна",
            [ProblemCode.Offline] = "Нет связи",
            [ProblemCode.SchemaUnsupported] = "Нужно обновление",
            [ProblemCode.Denied] = "Нет доступа",
            [ProblemCode.Conflict] = "Изменено в другом месте",
        },
        new Dictionary<ProblemCode, string>
        {
            [ProblemCode.IdentityRequired] = "Пока вы не вошли, вид хранится на этом устройстве.",
            [ProblemCode.AppNotServed] = "Это приложение пока не синхронизирует вид; он хранится на этом устройстве.",
            [ProblemCode.Offline] = "Изменения сохранены и уйдут, когда появится связь.",
            [ProblemCode.SchemaUnsupported] = "Сохранённый вид сделан более новой версией приложения.",
            [ProblemCode.Denied] = "Текущий вход больше не позволяет сохранять этот вид.",
            [ProblemCode.Conflict] = "Вид изменили на другом устройстве.",
        },
        new Dictionary<ProblemFix, string>
        {
            [ProblemFix.SignIn] = "Войти",
            [ProblemFix.Retry] = "Повторить",
            [ProblemFix.UpdateApp] = "Обновить приложение",
        },
        FormStrings.Ru);
}
