/*
 * Holds the localized text for a generic form as one immutable record with two prebuilt sets,
 * English and Russian. Scalar labels sit in positional fields, and field-level issue messages are
 * keyed by machine code in a dictionary that IssueText reads.
 */
using System.Collections.Generic;

namespace Garvora.UiPersonalization;

/// Every user-visible string the generic form needs, one object so the
/// presenter composes instead of deriving prose from machine codes; only an
/// unknown code becomes plain "check the value".
public sealed record FormStrings(
    string Title,
    string Submit,
    string Cancel,
    string Manual,
    string ManualHint,
    string Sending,
    string NetworkFailed,
    string Expired,
    string Required,
    string Readonly,
    string NoConfirmHere,
    string ProblemUnknown,
    string OpenWeb,
    string RequestOwner,
    IReadOnlyDictionary<string, string> Issue)
{
    /// <summary>
    /// Looks up the code and falls back to the "invalid" entry, so IssueText("negative") on En
    /// returns "Check the value". The fallback uses the indexer, so a dictionary without an
    /// "invalid" key throws KeyNotFoundException for any unknown code.
    /// </summary>
    public string IssueText(string code)
        => Issue.GetValueOrDefault(code) ?? Issue["invalid"];

    /// <summary>
    /// Arguments bind by position to the record's parameters, so inserting or reordering one shifts
    /// every later label.
    /// </summary>
    public static readonly FormStrings En = new(
        "Missing details", "Send", "Cancel",
        "Open the section", "This field is filled in the section of the app",
        "Sending…", "No connection. Nothing was saved — your entries are kept.",
        "The form is out of date. Ask again to get a fresh one.",
        "Required", "From context",
        "Sending the form does not save anything: you will see a preview to confirm.",
        "This action is not available here.",
        "Open in Garvora Business", "Ask the owner",
        new Dictionary<string, string>
        {
            ["missing_required"] = "Fill in this field",
            ["invalid_type"] = "Enter a whole number",
            ["invalid_decimal"] = "Too many digits after the point",
            ["invalid_enum"] = "Pick one of the options",
            ["too_long"] = "Too long",
            ["expired"] = "The form is out of date",
            ["invalid"] = "Check the value"
        });

    /// <summary>
    /// Defines the same seven issue keys as En, so a code resolves to a message in both languages
    /// and neither falls back where the other does not.
    /// </summary>
    public static readonly FormStrings Ru = new(
        "Нужны данные", "Отправить", "Отмена",
        "Открыть раздел", "Это поле заполняется в разделе приложения",
        "Отправляем…", "Нет связи. Ничего не записано — введённое сохранено.",
        "Форма устарела. Спросите ещё раз, чтобы получить свежую.",
        "Обязательно", "Из контекста",
        "Отправка формы ничего не записывает: дальше будет предпросмотр с подтверждением.",
        "Здесь это действие недоступно.",
        "Открыть в Garvora Business", "Попросить владельца",
        new Dictionary<string, string>
        {
            ["missing_required"] = "Заполните поле",
            ["invalid_type"] = "Нужно целое число",
            ["invalid_decimal"] = "Слишком много знаков после запятой",
            ["invalid_enum"] = "Выберите вариант из списка",
            ["too_long"] = "Слишком длинно",
            ["expired"] = "Форма устарела",
            ["invalid"] = "Проверьте значение"
        });
}
