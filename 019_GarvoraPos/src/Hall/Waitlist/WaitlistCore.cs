/*
 * Defines immutable records for a waitlist store: a file record holding an update stamp, its
 * entries, typed settings beside an optional raw JSON settings object, and an extra JSON object.
 * Each entry carries a status string that the WaitlistStatus helpers sort by exact, case-sensitive
 * comparison.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Hall.Waitlist;

/// <summary>等位条目。</summary>
public sealed record WaitlistEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>兼容旧数据留空字符串。</summary>
    public string Phone { get; init; } = "";
    public int PartySize { get; init; } = 2;
    public int QuotedWaitMin { get; init; }
    /// <summary>
    /// New entries default to "queued", so IsActive returns true for them.
    /// </summary>
    public string Status { get; init; } = "queued";
    public string CreatedAt { get; init; } = "";
    public string? InvitedAt { get; init; }
    public string? ClosedAt { get; init; }
    public string? Comment { get; init; }
    public string? CodeId { get; init; }
    public string? TableLabel { get; init; }
    /// <summary>反向链接：预约 id。</summary>
    public string? ReservationId { get; init; }
    public int TicketNo { get; init; }
    public string? ClosedBy { get; init; }
    public string? RequeuedAt { get; init; }
    public JsonObject? Extra { get; init; }
}

/// <summary>等位设置。</summary>
public sealed record WaitlistSettings(
    int NoShowMin = 10,
    bool AutoNoShow = false,
    int AutoLeaveMin = 0,
    int UpcomingRsvMin = 60,
    int DefaultTurnMin = 45)
{
    /// <summary>
    /// Built with every constructor default: NoShowMin 10, AutoNoShow false, AutoLeaveMin 0,
    /// UpcomingRsvMin 60, DefaultTurnMin 45.
    /// </summary>
    public static readonly WaitlistSettings Default = new();
}

/// <summary>等位文件。</summary>
public sealed record WaitlistFile
{
    public static readonly WaitlistFile Empty = new();
    public string UpdatedAt { get; init; } = "";
    public IReadOnlyList<WaitlistEntry> Entries { get; init; } = Array.Empty<WaitlistEntry>();
    public WaitlistSettings Settings { get; init; } = WaitlistSettings.Default;
    public JsonObject? RawSettings { get; init; }
    public JsonObject? Extra { get; init; }
}

/// <summary>
/// The entry lifecycle: queued → invited → seated / cancelled / no_show. Queued and invited
/// entries are active; the other three are closed.
/// </summary>
public static class WaitlistStatus
{
    /// <summary>
    /// The ordinal comparer makes membership case-sensitive, so "Queued" is not a member.
    /// </summary>
    public static IReadOnlySet<string> All { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "queued", "invited", "seated", "cancelled", "no_show" };

    public static bool IsActive(string status) => status is "queued" or "invited";

    /// <summary>
    /// A status outside these five strings, such as "", is neither active nor closed.
    /// </summary>
    public static bool IsClosed(string status) => status is "seated" or "cancelled" or "no_show";
}
