using System.Collections.Generic;
using System.Linq;
using Garvora.Mail.Api;

namespace Garvora.Mail.Logic;

/// <summary>
/// Mailbox abilities as the UI asks for them.
///
/// Answers from the grant's caps alone: it decides how the client looks and what it
/// offers, while every call is still checked server-side.
/// </summary>
public sealed record MailboxAbilities(IReadOnlyList<string> Caps, bool Active)
{
    /// <summary>
    /// Abilities for one mailbox; no mailbox reads as nothing.
    /// </summary>
    public static MailboxAbilities For(Mailbox? mailbox, bool isAccountOwner)
        => new(MailCaps.Of(mailbox, isAccountOwner), mailbox?.IsActive == true);

    /// <summary>
    /// An exact, case-sensitive match against the normalized cap list.
    /// </summary>
    public bool Has(string cap) => Caps.Contains(cap);

    /// <summary>
    /// Reading ignores Active, so an inactive mailbox still shows its mail.
    /// </summary>
    public bool CanRead => Has(MailCaps.Read);
    public bool CanContacts => Has(MailCaps.Contacts);
    public bool CanAttachments => Has(MailCaps.Attachments);
    public bool CanOrganize => Has(MailCaps.Organize);
    public bool CanTrash => Has(MailCaps.Trash);
    public bool CanPurge => Has(MailCaps.Purge);

    /// <summary>Answering existing mail; needs an active mailbox.</summary>
    public bool CanReply => Active && Has(MailCaps.Reply);

    /// <summary>Writing new mail; needs an active mailbox.</summary>
    public bool CanCompose => Active && Has(MailCaps.Compose);

    /// <summary>
    /// Sending needs an active mailbox, reached through either ability.
    /// </summary>
    public bool CanSend => CanReply || CanCompose;
    /// <summary>
    /// True when reply is possible but compose is not, as with the reply preset.
    /// </summary>
    public bool ReplyOnly => CanReply && !CanCompose;
}
