namespace Garvora.Mail.Api;

/// <summary>The mail gateway wire vocabulary. Folder names are URL segments; notify modes
/// travel in JSON bodies and query strings.</summary>
public static class MailFolders {
    /// <summary>
    /// These values go into request paths verbatim, so renaming one changes the URL.
    /// </summary>
    public const string Incoming = "incoming";
    public const string Sent = "sent";
}

public static class MailNotifyModes {
    public const string All = "all";
    public const string Inbox = "inbox";
    public const string Off = "off";
}
