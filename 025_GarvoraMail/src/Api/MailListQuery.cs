namespace Garvora.Mail.Api;

/// <summary>Query params for the list endpoints. Each client owns how this becomes a URL.</summary>
public sealed record MailListQuery
{
    public string MailboxId { get; init; } = "";
    /// <summary>
    /// Defaults to incoming. Only the Sent view sets "sent".
    /// </summary>
    public string Folder { get; init; } = "incoming";
    /// <summary>Filter inside the incoming folder: custom folder id (wire param
    /// <c>folderId</c>). Null means the whole incoming folder.</summary>
    public string? FolderId { get; init; }
    /// <summary>snoozed / trash</summary>
    public string? View { get; init; }
    /// <summary>
    /// A label id inside the incoming folder. Null means no label filter.
    /// </summary>
    public string? Label { get; init; }
    public string? Cursor { get; init; }
    public int? Limit { get; init; }
}
