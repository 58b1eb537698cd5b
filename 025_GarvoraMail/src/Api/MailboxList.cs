using System.Collections.Generic;
using Garvora.Core.Json;

namespace Garvora.Mail.Api;

/// <summary>The account root — every mailbox the caller can reach
/// (`GET /mailboxes`).</summary>
public sealed record MailboxList : WireModel
{
    /// <summary>
    /// Starts empty, so a reply without `mailboxes` decodes to no mailboxes rather than null.
    /// </summary>
    public List<Mailbox> Mailboxes { get; init; } = new List<Mailbox>();
    public MailUnroutedSummary? Unrouted { get; init; }
    public MailSharedToMe? SharedToMe { get; init; }
    public List<string>? Features { get; init; }
}
