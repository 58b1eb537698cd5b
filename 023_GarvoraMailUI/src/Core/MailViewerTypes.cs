using Garvora.UI;

namespace Garvora.Mail.UI.Core;

/// <summary>
/// The three viewer modes (TL;DR.MD surface E). The chosen mode is UI state.
/// </summary>
public enum MailNavMode
{
    /// <summary>Narrow window: a flat picker opens one pane over the viewer.</summary>
    Picker,

    /// <summary>Medium window: the rail stays, panes replace each other.</summary>
    Rail,

    /// <summary>Wide window: panes side by side.</summary>
    Column,
}

/// <summary>
/// The summaries name 600 and 900 in two adjacent classes each, so which class owns an exact
/// boundary is not fixed here.
/// </summary>
public enum MailWidthClass
{
    /// <summary>600 px and below.</summary>
    Compact,

    /// <summary>600–900 px.</summary>
    Medium,

    /// <summary>900 px and above: wide tables fit, the 1100 px column appears.</summary>
    Wide,
}

/// <summary>
/// What the viewer asks its host to do. Every variant is keyboard reachable
/// (<see cref="MailViewer"/>); none is reachable only by pointer.
/// </summary>
public enum MailCommand
{
    /// <summary>
    /// Zero keeps default(MailCommand) meaning no command, so an unset value never triggers an
    /// action.
    /// </summary>
    None = 0,
    Next,
    Previous,

    /// <summary>Open the selected message full-screen.</summary>
    Open,

    /// <summary>Back is the coherent default: pane before window.</summary>
    Back,

    Reply,
    ReplyAll,
    Forward,
    Delete,
    Compose,
    Refresh,
    Search,
    ToggleUnread,
    Send,
    Shortcuts,
}

/// <summary>
/// One file of a compose session. Forwarded attachments are markers with no
/// local path (TL;DR.MD surface H-2): a new file carries no read access to the
/// original message, so the adapter re-downloads by its own
/// <see cref="Garvora.Mail.Logic.MailAttachment"/> identifier at send time.
/// </summary>
public enum MailComposeFileStatus
{
    Uploading,
    Ready,
    Failed,
    /// <summary>
    /// A Forward entry has no local path, unlike the upload states above it.
    /// </summary>
    Forward,
}
