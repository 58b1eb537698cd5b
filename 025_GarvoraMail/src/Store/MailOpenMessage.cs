using Garvora.Mail.Api;

namespace Garvora.Mail.Store;

/// <summary>
/// State of the currently opened conversation (message detail panel).
/// </summary>
public sealed record MailOpenMessage
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a fresh instance can be read or compared
    /// without a null check.
    /// </summary>
    public string MailboxId { get; init; } = "";

    /// <summary>
    /// Holds "incoming" until a folder is set, so it is never empty by default.
    /// </summary>
    public string Folder { get; init; } = "incoming";

    /// <summary>
    /// Also defaults to empty rather than null.
    /// </summary>
    public string MessageId { get; init; } = "";

    /// <summary>List metadata of the opened row.</summary>
    public MailMessageMeta? Row { get; init; }

    /// <summary>Detail loaded from API or cache.</summary>
    public MailMessage? Message { get; init; }

    /// <summary>True while loading detail.</summary>
    public bool Loading { get; init; }

    /// <summary>True if the data was served from cache.</summary>
    public bool FromCache { get; init; }

    /// <summary>Last detail error message.</summary>
    public string Error { get; init; } = "";

    /// <summary>Last translation result shown in the message detail panel.</summary>
    public MailTranslation? Translation { get; init; }

    /// <summary>True while translation request is running.</summary>
    public bool Translating { get; init; }

    /// <summary>Effective metadata for display (detail overrides row when loaded).</summary>
    public MailMessageMeta? Meta => Message?.Meta ?? Row;
}
