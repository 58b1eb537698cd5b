using System.Collections.Generic;
using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Mail.Api;

/// <summary>Response of <c>GET /v1/accounts/{a}/mail/domains/{d}/mailboxes/{m}/translate</c> (bare).</summary>
public sealed record MailTranslation : WireModel {
    /// <summary>
    /// required makes System.Text.Json reject a body without this field, and any initializer must
    /// set it, so the empty default is always overwritten.
    /// </summary>
    [JsonPropertyName("subject")]
    public required string Subject { get; init; } = "";

    [JsonPropertyName("text")]
    public required string Text { get; init; } = "";

    [JsonPropertyName("sourceLang")]
    public string? SourceLang { get; init; }

    [JsonPropertyName("targetLang")]
    public required string TargetLang { get; init; } = "";

    [JsonPropertyName("sameLanguage")]
    public bool SameLanguage { get; init; }

    [JsonPropertyName("truncated")]
    public bool Truncated { get; init; }
}

/// <summary>Result of <c>POST /v1/accounts/{a}/mail/domains/{d}/mailboxes/{m}/read-all</c> (bare).</summary>
public sealed record MailReadAllResult : WireModel {
    [JsonPropertyName("updated")]
    public int Updated { get; init; }

    [JsonPropertyName("jobId")]
    public string? JobId { get; init; }
}

/// <summary>Result of <c>POST /v1/accounts/{a}/mail/domains/{d}/mailboxes/{m}/trash/empty</c> (bare).</summary>
public sealed record MailTrashEmptyResult : WireModel {
    [JsonPropertyName("deleted")]
    public int Deleted { get; init; }

    [JsonPropertyName("more")]
    public bool More { get; init; }

    [JsonPropertyName("jobId")]
    public string? JobId { get; init; }
}

/// <summary>Response of <c>GET /v1/accounts/{a}/mail/domains/{d}/mailboxes/{m}/tags</c> (bare).</summary>
public sealed record MailTagsResult : WireModel {
    /// <summary>
    /// Stays an empty list when the body omits tags.
    /// </summary>
    [JsonPropertyName("tags")]
    public List<string> Tags { get; init; } = new();
}

/// <summary>
/// Response of <c>GET /v1/accounts/{a}/mail/notify/settings</c> (bare): the account prefs
/// plus the per-mailbox defaults derived from the user's visible mailboxes.
/// </summary>
public sealed record MailNotifySettings : WireModel {
    /// <summary>
    /// ModeFor checks Prefs first, then Defaults, then falls back to off, and an empty string
    /// counts as unset. Example: own "" with default "inbox" gives "inbox".
    /// </summary>
    [JsonPropertyName("prefs")]
    public MailNotifyPrefs Prefs { get; init; } = new();

    [JsonPropertyName("defaults")]
    public Dictionary<string, string> Defaults { get; init; } = new();

    /// <summary>The mode that applies to a mailbox: its own, else its default, else "off".</summary>
    public string ModeFor(string mailboxId) =>
        Prefs.Mailboxes.TryGetValue(mailboxId, out var own) && own.Length > 0 ? own
        : Defaults.TryGetValue(mailboxId, out var def) && def.Length > 0 ? def
        : MailNotifyModes.Off;
}

/// <summary>
/// The account toast preference document. <see cref="Mailboxes"/> is sparse: it lists
/// only the mailboxes that carry their own mode.
/// </summary>
public sealed record MailNotifyPrefs : WireModel {
    /// <summary>
    /// Removing an entry or storing an empty string lets that mailbox fall back to Defaults in
    /// ModeFor.
    /// </summary>
    [JsonPropertyName("mailboxes")]
    public Dictionary<string, string> Mailboxes { get; init; } = new();

    /// <summary>
    /// Stays "full" when the body omits preview.
    /// </summary>
    [JsonPropertyName("preview")]
    public string Preview { get; init; } = "full";
}

/// <summary>
/// The body of every non-2xx mail response: <c>{error: code}</c> plus optional
/// limit fields and the recipients rejected by validation.
/// </summary>
public sealed record MailErrorBody : WireModel {
    [JsonPropertyName("error")]
    public required string Error { get; init; } = "";

    [JsonPropertyName("recipients")]
    public List<string>? Recipients { get; init; }

    /// <summary>
    /// These four limit fields stay null when absent, so check HasValue before comparing counts or
    /// sizes.
    /// </summary>
    [JsonPropertyName("maxFiles")]
    public int? MaxFiles { get; init; }

    [JsonPropertyName("maxBytes")]
    public long? MaxBytes { get; init; }

    [JsonPropertyName("fileCount")]
    public int? FileCount { get; init; }

    [JsonPropertyName("totalBytes")]
    public long? TotalBytes { get; init; }
}
