using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Mail.Api;

namespace Garvora.Mail.Logic;

/// <summary>
/// The abilities a mailbox grant carries, as note strings.
///
/// Deliberately strings rather than flags: the word set is open, and a grant from a newer
/// API landing on an older client must read rather than fail.
/// </summary>
public static class MailCaps
{
    /// <summary>
    /// Grant notes are matched against these words ordinally, so changing one stops existing notes
    /// from matching.
    /// </summary>
    public const string Read = "read";
    public const string Contacts = "contacts";
    public const string Attachments = "attachments";
    public const string Organize = "organize";
    public const string Trash = "trash";
    public const string Purge = "purge";
    public const string Reply = "reply";
    public const string Compose = "compose";
    public const string Share = "share";
    public const string Configure = "configure";
    public const string Access = "access";

    /// <summary>View changes nothing: reading, copying a contact out, opening files.</summary>
    private static readonly string[] View =
    [
        Read, Contacts, Attachments
    ];

    /// <summary>View plus filing and trashing.</summary>
    private static readonly string[] Triage = [.. View, Organize, Trash];

    /// <summary>Triage plus answering existing mail.</summary>
    private static readonly string[] ReplySet = [.. Triage, Reply];

    /// <summary>
    /// Full adds compose, purge and share; configure and access belong to Manage alone.
    /// </summary>
    private static readonly string[] Full = [.. ReplySet, Compose, Purge, Share];

    private static readonly string[] Manage = [.. Full, Configure, Access];

    /// <summary>
    /// The presets a human picks from.
    ///
    /// <c>reply</c> and <c>compose</c> are different grants and must not be presets for
    /// one another.
    ///
    /// Legacy levels map in here too (read-&gt;triage, send-&gt;full), so an old note still
    /// reads. A novel level maps to nothing rather than guessing.
    /// </summary>
    private static readonly Dictionary<string, string[]> Presets = new(StringComparer.Ordinal)
    {
        ["view"] = View,
        ["triage"] = Triage,
        ["reply"] = ReplySet,
        ["full"] = Full,
        ["manage"] = Manage,
        [Read] = Triage,
        ["send"] = Full
    };

    /// <summary>Every known mailbox cap, in canonical order.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Read, Contacts, Attachments, Organize, Trash, Purge, Reply, Compose, Share, Configure, Access
    ];

    /// <summary>Caps in canonical <see cref="All"/> order; unknown words dropped.</summary>
    public static IReadOnlyList<string> Sort(IEnumerable<string> caps)
    {
        // Null entries become empty and are dropped. Matching is case-sensitive, so "Read" is
        // unknown. Duplicates collapse.
        var have = new HashSet<string>(caps.Select(c => (c ?? "").Trim()), StringComparer.Ordinal);
        return All.Where(have.Contains).ToList();
    }

    /// <summary>
    /// Sorted and closed under the dependencies between caps: read is required for
    /// everything, purge needs trash, compose needs contacts and implies reply, and share
    /// needs reply. No grants at all when there is no read.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string> caps)
    {
        var have = new HashSet<string>(Sort(caps), StringComparer.Ordinal);
        // Without read nothing survives, not even caps with no other dependency.
        if (!have.Contains(Read))
        {
            return [];
        }

        // Order matters: compose is checked against contacts before it adds reply, and share is
        // checked after. {read, contacts, compose, share} gives read, contacts, reply, compose,
        // share, while {read, compose, share} gives only read.
        if (!have.Contains(Trash))
        {
            have.Remove(Purge);
        }

        if (!have.Contains(Contacts))
        {
            have.Remove(Compose);
        }

        if (have.Contains(Compose))
        {
            have.Add(Reply);
        }

        if (!have.Contains(Reply))
        {
            have.Remove(Share);
        }

        return All.Where(have.Contains).ToList();
    }

    /// <summary>The preset's caps, dependency-closed; empty for an unknown level.</summary>
    public static IReadOnlyList<string> Preset(string? level)
        => Presets.TryGetValue((level ?? "").Trim(), out var caps) ? Normalize(caps) : [];

    /// <summary>
    /// The caps a mailbox is believed to carry, whichever vocabulary the note used.
    ///
    /// A mailbox without caps (an old grant) reads from its legacy level: read, send, or
    /// everything - where only the account owner also gets Access.
    /// </summary>
    public static IReadOnlyList<string> Of(Mailbox? mailbox, bool isAccountOwner)
    {
        if (mailbox is null)
        {
            return [];
        }

        // Only null falls back to the legacy level; an empty caps list is a grant with no
        // abilities.
        if (mailbox.Caps is not null)
        {
            return Normalize(mailbox.Caps);
        }

        // A missing level reads as owner.
        var level = mailbox.AccessLevel ?? "owner";
        // Read and send go through the presets. Any other level gets every cap, with access kept
        // for the account owner.
        return level switch
        {
            Read => Preset(Read),
            "send" => Preset("send"),
            _ => isAccountOwner ? All : [.. All.Where(c => c != Access)]
        };
    }
}
