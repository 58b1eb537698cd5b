using Garvora.Mail.Api;

namespace Garvora.Mail.Logic;

/// <summary>
/// API/network errors turned into something a person can act on. The codes and
/// the few copy lines that belong to them live here so the workspace screens do
/// not each grow their own table of them.
/// </summary>
public static class MailErrors
{
    /// <summary>Sync code for "nothing worked". Network/server failures collapse to this.</summary>
    public const string Offline = "offline";

    public const string ServiceDown = "service_down";

    /// <summary>
    /// The IsServiceDown case must stay first, or a code like "http_500" would reach the UI as a
    /// raw slug. A cancelled request is a TaskCanceledException and also reads as Offline.
    /// </summary>
    public static string CodeOf(Exception e) => e switch
    {
        MailApiException a when a.IsServiceDown => ServiceDown,
        MailApiException a => a.Code,
        System.Net.Http.HttpRequestException => Offline,
        TaskCanceledException or TimeoutException => Offline,
        IOException => Offline,
        _ => ServiceDown,
    };

    /// <summary>True when the user tried to do something they are not allowed to.</summary>
    public static bool IsForbidden(string code) => code.StartsWith("forbidden", StringComparison.Ordinal);

    /// <summary>
    /// True when the session is gone and the person has to sign in again. Only
    /// these get the app's shared banner; every other failure stays with the
    /// screen that asked for it.
    /// </summary>
    public static bool IsSignOut(string code) => code is "unauthorized" or "employee_inactive";

    /// <summary>
    /// Codes with a user-facing line. Anything else is shown as the generic one
    /// rather than leaking an English slug into the UI.
    /// </summary>
    public static readonly IReadOnlySet<string> Known = new HashSet<string>(StringComparer.Ordinal)
    {
        "unauthorized", "employee_inactive", "mailbox_disabled",
        "message_not_found", "attachment_not_found", "attachment_type_blocked", "attachment_too_large",
        "recipient_suppressed", "recipient_limit", "invalid_recipient", "not_in_trash", "not_incoming",
        "invalid_snooze", "ai_budget_exhausted", "nothing_to_translate", "archive_too_many_files",
        "archive_too_large", "offline", "service_down", "attachments_too_many",
        "attachments_total_too_large", "attachment_empty",
    };

    /// <summary>
    /// Any code starting with "forbidden" has text even when it is not listed, e.g.
    /// "forbidden_mailbox".
    /// </summary>
    public static bool HasText(string code) => Known.Contains(code) || IsForbidden(code);
}
