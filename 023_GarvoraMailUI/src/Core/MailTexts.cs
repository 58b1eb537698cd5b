/*
 * Turns status and error codes from the API and local actions into localized user-facing text, and
 * supplies display names, test ids, tag names and empty-state text for mailbox views. Text
 * resolves a code through one switch. Codes it does not list go to a fallback: 5xx-style and
 * malformed-response codes map to the service-down message, and every other code is wrapped in a
 * generic error that carries the raw code. The other methods are independent lookups keyed on a
 * view kind or a tag id, each with a default for unknown values.
 */
using System.Globalization;
using Garvora.Mail.Api;
using Garvora.Mail.Logic;
using Garvora.Mail.Store;
using Garvora.Mail.UI.Strings;

namespace Garvora.Mail.UI.Core;

/// <summary>
/// Server and action error codes rendered through the shared Mail localization.
/// </summary>
public static class MailTexts
{
    /// <summary>
    /// These constants name codes that callers can pass back into Text, and each one has a matching
    /// case there.
    /// </summary>
    public const string ForwardTooLarge = "forward_too_large";
    public const string MovedToTrash = "moved_to_trash";
    public const string Restored = "restored";
    public const string DeletedForever = "deleted_forever";
    public const string Snoozed = "snoozed";
    public const string Moved = "moved";

    /// <summary>Map an API error code to a Mail resource.</summary>
    public static string Text(
        string code,
        IReadOnlyList<string>? recipients = null,
        string? detail = null)
    {
        // The limits are kept in bytes and converted to whole megabytes with the invariant
        // culture, so the digits do not depend on the user's culture. For example, 6 * 1024 * 1024
        // bytes divided by 1024 * 1024 gives "6". Integer division truncates, so a limit that is
        // not a whole number of megabytes would round down.
        const long attachmentLimitBytes = 6L * 1024L * 1024L;
        const long attachmentTotalLimitBytes = 6L * 1024L * 1024L;
        var attachmentLimitMb = (attachmentLimitBytes / (1024L * 1024L)).ToString(CultureInfo.InvariantCulture);
        var attachmentTotalLimitMb = (attachmentTotalLimitBytes / (1024L * 1024L)).ToString(CultureInfo.InvariantCulture);
        // Only the two cases that choose between a detailed and a generic message assign this
        // variable.
        string text;
        // Several codes share one message. For example, "offline", "network_error" and
        // "action_offline" all give the network error.
        switch (code)
        {
            // Codes for finished or started actions map straight to their notice or list strings.
            case "sent":
                return MailStrings.NoticeSent;
            case "draft_saved":
                return MailStrings.NoticeDraftSaved;
            case "draft_saved_local":
                return MailStrings.NoticeSavedOffline;
            case "local_drafts_synced":
                return MailStrings.NoticeLocalDraftUploaded;
            case "action_offline":
                return MailStrings.ErrNetwork;
            case "read_all_started":
                return MailStrings.ListReadAll;
            case "trash_emptied":
                return MailStrings.ListEmptyTrash;
            case "unscheduled":
                return MailStrings.ListUnschedule;
            case MovedToTrash:
                return MailStrings.NoticeMovedToTrash;
            case Restored:
                return MailStrings.NoticeRestored;
            case DeletedForever:
                return MailStrings.NoticeDeletedForever;
            case Snoozed:
                return MailStrings.NoticeSnoozed;
            case Moved:
                return MailStrings.NoticeMoved;
            case ForwardTooLarge:
                return MailStrings.NoticeForwardTooLarge;
            case "network_error":
            case "offline":
                return MailStrings.ErrNetwork;
            case "service_down":
                return MailStrings.ErrServiceDown;
            case "unauthorized":
                return MailStrings.ErrUnauthorized;
            case "employee_inactive":
                return MailStrings.ErrEmployeeInactive;
            case "forbidden":
                return MailStrings.ErrForbidden;
            case "forbidden_read":
                return MailStrings.ErrForbiddenRead;
            case "forbidden_attachments":
                return MailStrings.ErrForbiddenAttachments;
            case "forbidden_organize":
                return MailStrings.ErrForbiddenOrganize;
            case "forbidden_trash":
                return MailStrings.ErrForbiddenTrash;
            case "forbidden_delete":
            case "forbidden_purge":
                return MailStrings.ErrForbiddenPurge;
            case "forbidden_send":
            case "forbidden_reply":
                return MailStrings.ErrForbiddenReply;
            case "forbidden_compose":
                return MailStrings.ErrForbiddenCompose;
            case "forbidden_contacts":
                return MailStrings.ErrForbiddenContacts;
            case "reply_recipients_outside_thread":
                return MailStrings.ErrReplyOutsideThread;
            case "mailbox_disabled":
                return MailStrings.ErrMailboxDisabled;
            case "mailbox_not_found":
                return MailStrings.ErrMailboxNotFound;
            case "message_not_found":
                return MailStrings.ErrMessageNotFound;
            case "attachment_not_found":
                return MailStrings.ErrAttachmentNotFound;
            case "attachment_type_blocked":
                return MailStrings.ErrAttachmentTypeBlocked;
            case "attachment_too_large":
                // The size messages get the megabyte figures computed above.
                return MailStrings.ErrAttachmentTooLarge(attachmentLimitMb);
            case "attachments_total_too_large":
            case "attachment_total_too_large":
                return MailStrings.ErrAttachmentTotalTooLarge(attachmentTotalLimitMb);
            case "attachment_limit":
            case "attachments_too_many":
                // The count limit of 10 is passed as a fixed number rather than computed.
                return MailStrings.ErrAttachmentLimit(10);
            case "upload_aborted":
            case "attachment_empty":
            case "upload_failed":
                return MailStrings.ErrUploadFailed;
            case "download_failed":
                return MailStrings.ErrDownloadFailed;
            case "archive_too_many_files":
                return MailStrings.ErrArchiveTooManyFiles;
            case "archive_too_large":
                return MailStrings.ErrArchiveTooLarge;
            // The message names the suppressed recipients when the caller passes any. A null or
            // empty list gives the generic text.
            case "recipient_suppressed":
                text = recipients is { Count: > 0 }
                    ? MailStrings.ErrRecipientSuppressed(string.Join(", ", recipients))
                    : MailStrings.ErrRecipientSuppressedGeneric;
                return text;
            case "recipient_limit":
                return MailStrings.ErrRecipientLimit(10);
            case "invalid_recipient":
                // A non-empty detail is handed to the compose invalid-recipient text; otherwise
                // the generic invalid-recipient error is used.
                text = detail is { Length: > 0 }
                    ? MailStrings.ComposeInvalidRecipient(detail)
                    : MailStrings.ErrInvalidRecipient;
                return text;
            case "no_recipients":
                return MailStrings.ComposeNoRecipients;
            case "uploading":
                return MailStrings.WinUploading;
            case "quota_exceeded":
                return MailStrings.ErrQuotaExceeded;
            case "rate_limited":
                return MailStrings.ErrRateLimited;
            case "not_in_trash":
                return MailStrings.ErrNotInTrash;
            case "not_incoming":
                return MailStrings.ErrNotIncoming;
            case "invalid_snooze":
                return MailStrings.ErrInvalidSnooze;
            case "ai_budget_exhausted":
            case "llm_budget_exhausted":
                return MailStrings.ErrAiBudgetExhausted;
            default:
                // Any code starting with "http_5", such as "http_503", or equal to
                // "malformed_response" counts as the service being down. Other unknown codes break
                // out to the fallback below.
                if (code.StartsWith("http_5", StringComparison.Ordinal) || code == "malformed_response")
                    return MailStrings.ErrServiceDown;
                break;
        }
        // An empty code gives the bare generic error. Any other unmatched code, such as
        // "http_404", gives the generic error combined with that code.
        return code switch
        {
            "" => MailStrings.ErrGeneric,
            _ => MailStrings.ErrWithCode(MailStrings.ErrGeneric, code),
        };
    }

    /// <summary>
    /// Folder and label views look up the name by the view's Id in the mailbox. A null mailbox or
    /// an unmatched id falls back to the plural section name, and unknown kinds show Inbox.
    /// </summary>
    public static string ViewName(MailView view, Mailbox? mailbox) => view.Kind switch
    {
        MailViewKind.Inbox => MailStrings.ViewInbox,
        MailViewKind.Snoozed => MailStrings.ViewSnoozed,
        MailViewKind.Sent => MailStrings.ViewSent,
        MailViewKind.Scheduled => MailStrings.ViewScheduled,
        MailViewKind.Drafts => MailStrings.ViewDrafts,
        MailViewKind.Trash => MailStrings.ViewTrash,
        MailViewKind.Folder => mailbox?.Folders.FirstOrDefault(f => f.Id == view.Id)?.Name ?? MailStrings.ViewFolders,
        MailViewKind.Label => mailbox?.Labels.FirstOrDefault(l => l.Id == view.Id)?.Name ?? MailStrings.ViewLabels,
        _ => MailStrings.ViewInbox,
    };

    /// <summary>
    /// Folder and label test ids are built from Id, and other views from Key. For example, a folder
    /// with Id "f1" gives "mail-folder-f1".
    /// </summary>
    public static string ViewTestId(MailView view) => view.Kind switch
    {
        MailViewKind.Folder => "mail-folder-" + view.Id,
        MailViewKind.Label => "mail-label-" + view.Id,
        _ => "mail-view-" + view.Key,
    };

    /// <summary>
    /// Returns null for any id outside this fixed list, which MailRowModel.For uses to drop custom
    /// tags from the row.
    /// </summary>
    public static string? TagName(string id) => id switch
    {
        "important" => MailStrings.TagImportant,
        "client" => MailStrings.TagClient,
        "partner" => MailStrings.TagPartner,
        "money" => MailStrings.TagMoney,
        "contract" => MailStrings.TagContract,
        "todo" => MailStrings.TagTodo,
        "done" => MailStrings.TagDone,
        "question" => MailStrings.TagQuestion,
        "idea" => MailStrings.TagIdea,
        "spam" => MailStrings.TagSpam,
        _ => null,
    };

    /// <summary>Empty-state text for the active view.</summary>
    public static string EmptyText(MailState s)
    {
        // An active search takes precedence over the view, so an empty search result inside Trash
        // shows the search empty text.
        if (s.SearchActive) return MailStrings.ListEmptySearch;
        // Only Inbox and Trash have their own empty text; every other view kind shares the generic
        // one.
        return s.View.Kind switch
        {
            MailViewKind.Inbox => MailStrings.ListEmptyInbox,
            MailViewKind.Trash => MailStrings.ListEmptyTrash,
            _ => MailStrings.ListEmptyView,
        };
    }
}
