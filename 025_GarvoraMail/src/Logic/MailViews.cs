namespace Garvora.Mail.Logic;

/// <summary>
/// One of the four compose surfaces.
/// </summary>
public enum MailComposeMode { New = 0, Reply = 1, ReplyAll = 2, Forward = 3 }

/// <summary>
/// A body link's dispatch kind.
/// </summary>
public enum MailLinkKind { Web = 0, Compose = 1, Call = 2, Blocked = 3 }

/// <summary>When a snoozed message comes back.</summary>
public enum MailSnoozeOption { LaterToday = 0, Tomorrow = 1, NextWeek = 2 }

/// <summary>The kind of list a mail view shows.</summary>
public enum MailViewKind {
    /// <summary>
    /// Explicit values keep each kind's number fixed if members are reordered or new ones are
    /// inserted.
    /// </summary>
    Inbox = 0,
    Snoozed = 1,
    Sent = 2,
    Scheduled = 3,
    Drafts = 4,
    Trash = 5,
    Folder = 6,
    Label = 7,
}
