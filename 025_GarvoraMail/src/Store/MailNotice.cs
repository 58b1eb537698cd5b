namespace Garvora.Mail.Store;

/// <summary>How a send resolved.</summary>
public enum MailSendStatus { Sent, SavedLocally, Failed }

/// <summary>The outcome vocabulary the view resolves into its notice copy table.</summary>
public static class MailNotice {
    /// <summary>
    /// These strings are keys into the view's notice copy table, so changing one leaves its copy
    /// unmatched.
    /// </summary>
    public const string Sent = "sent";
    public const string DraftSaved = "draft_saved";
    public const string SavedLocally = "draft_saved_local";
    public const string LocalDraftsSynced = "local_drafts_synced";
    public const string ActionOffline = "action_offline";
    public const string ReadAllStarted = "read_all_started";
    public const string TrashEmptied = "trash_emptied";
    public const string Unscheduled = "unscheduled";
}
