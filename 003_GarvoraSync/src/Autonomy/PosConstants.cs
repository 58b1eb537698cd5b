/*
 * Defines records for a local staff kit, clock checks, and a clock state that converts to and from
 * ClockGuardState. Guard rebuilds the guard's high-water mark and optional anchor from the flat
 * fields, and With writes an updated guard back over those fields.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Sync.Autonomy;

public sealed record LocalStaffKit(string LocalStaffId, string Name, string Email, string RoleId, long RoleVersion, long Generation, string AdminRoot, string Issuance, string Child, string Pin, string InstallationId, long CreatedAtMs)
{
    public override string ToString() => $"{nameof(LocalStaffKit)} {{ {nameof(LocalStaffId)} = {LocalStaffId}, {nameof(Name)} = {Name}, {nameof(Email)} = {Email}, {nameof(RoleId)} = {RoleId}, {nameof(RoleVersion)} = {RoleVersion}, {nameof(Generation)} = {Generation}, {nameof(AdminRoot)} = {AdminRoot}, {nameof(Issuance)} = {Issuance}, {nameof(Child)} = {Child}, {nameof(Pin)} = {Pin}, {nameof(InstallationId)} = {InstallationId}, {nameof(CreatedAtMs)} = {CreatedAtMs} }}";
}

public sealed record PosTimeCheck(long AtMs, string By, long PreviousHighWaterMs, string Reason);

public sealed record PosClockState
{
    public long HighWaterMs { get; init; }
    public long ServerTimeSec { get; init; }
    public long AnchorWallMs { get; init; }
    public long AnchorMonoMs { get; init; }
    public string AnchorBootId { get; init; } = "";
    public long AnchorRefMs { get; init; }
    public long AnchorOffsetMs { get; init; }
    public string AnchorSource { get; init; } = "";
    public string Uncertain { get; init; } = "";
    public IReadOnlyList<PosTimeCheck> Checks { get; init; } = Array.Empty<PosTimeCheck>();

    public ClockGuardState Guard()
    {
        ClockAnchor? a = null;
        // A non-empty source makes the stored reference time and offset be used as they are. A
        // boot id without a source builds the anchor from the wall time, tagged "cloud" with zero
        // offset. With neither, there is no anchor.
        if (AnchorSource.Length > 0)
            a = new ClockAnchor(AnchorRefMs, AnchorMonoMs, AnchorBootId, AnchorSource, AnchorOffsetMs);
        else if (AnchorBootId.Length > 0)
            a = new ClockAnchor(AnchorWallMs, AnchorMonoMs, AnchorBootId, "cloud", 0);
        return new ClockGuardState(HighWaterMs, a);
    }

    /// <summary>
    /// A null anchor zeroes or empties every anchor field, so Guard then returns no anchor.
    /// AnchorWallMs becomes RefMs + OffsetMs, so 1000 and 50 give 1050. ServerTimeSec, Uncertain
    /// and Checks carry over unchanged.
    /// </summary>
    public PosClockState With(ClockGuardState g) => this with
    {
        HighWaterMs = g.HwmMs,
        AnchorRefMs = g.Anchor?.RefMs ?? 0,
        AnchorOffsetMs = g.Anchor?.OffsetMs ?? 0,
        AnchorSource = g.Anchor?.Source ?? "",
        AnchorWallMs = g.Anchor == null ? 0 : g.Anchor.RefMs + g.Anchor.OffsetMs,
        AnchorMonoMs = g.Anchor?.MonoMs ?? 0,
        AnchorBootId = g.Anchor?.BootId ?? "",
    };
}
