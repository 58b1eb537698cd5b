namespace Garvora.Pos.Hall.Waitlist;

/// <summary>
/// Everything the waitlist panel needs to draw. Built by the view model, consumed by the view.
/// No behavior, so tests assert on states, never on rendering.
/// </summary>
public sealed record WaitlistUiState
{
    /// <summary>
    /// Empty until a location is chosen.
    /// </summary>
    public string LocationId { get; init; } = "";

    /// <summary>The first read is still in flight.</summary>
    public bool Loading { get; init; }
    /// <summary>
    /// Stays Empty until the first read lands, and also after a timed-out read. Check Loaded and
    /// LoadFailed before treating an empty entries list as nobody queued.
    /// </summary>
    public WaitlistFile File { get; init; } = WaitlistFile.Empty;

    /// <summary>The first read COMPLETED — success, timeout, or fault. A timed-out read leaves
    /// <see cref="File"/> empty, which is exactly the "no file / nobody queued" reading, so this is
    /// what stops the panel claiming either while it's still fetching.</summary>
    public bool Loaded { get; init; }

    /// <summary>Wall time of the last copy; drives the "copied" flash.</summary>
    public long? CopyAtMs { get; init; }

    /// <summary>A <strong>timed-out</strong> first read, as opposed to <see cref="Loaded"/> which is
    /// true for timeout, success and fault. Its own flag so the view can say "could not reach — Retry"
    /// instead of "nobody queued", which is a claim about the data, not about the network.</summary>
    public bool LoadFailed { get; init; }

    /// <summary>Ids an optimistic write or a reservation seat is in flight for: their buttons
    /// disable until the write echoes back.</summary>
    public IReadOnlySet<string> BusyIds { get; init; } = new HashSet<string>();

    /// <summary>The quick-add save is in flight.</summary>
    public bool Adding { get; init; }

    /// <summary>The last rejection (staff-visible).</summary>
    public WaitlistError? Error { get; init; }

    /// <summary>Table an error pointed at, if any.</summary>
    public string? ErrorTable { get; init; }

    /// <summary>Table of the last successful seat, for the confirmation flash.</summary>
    public string? SeatedTable { get; init; }

    /// <summary>Wall time of this snapshot — drives the on-screen wait clock and nothing else.</summary>
    public long ReadAtMs { get; init; }
}
