using System;

namespace Garvora.Sync.Autonomy
{
    /// <summary>
    /// A time reference offered to the guard: its source, the reference time in milliseconds, and the remote
    /// high-water mark and clock status reported alongside it.
    /// </summary>
    public sealed record ClockReference(string Source, long RefMs, long RemoteHwmMs = 0, string RemoteStatus = "ok");

    /// <summary>
    /// Pure functions over the guard state: each call returns a new state or verdict and never
    /// mutates its input.
    /// </summary>
    public static class ClockGuard
    {
        /// <summary>
        /// An anchor counts only when it carries a non-empty boot id from this boot and the
        /// monotonic clock has not gone backwards since it was taken.
        /// </summary>
        public static bool SameBoot(ClockAnchor? a, ClockObs o) =>
            a is not null && a.BootId.Length > 0 && a.BootId == o.BootId && o.MonoMs >= a.MonoMs;

        /// <summary>
        /// On the same boot as the anchor the calibrated wall clock is compared with the mono-predicted time: falling behind the
        /// tolerance is a rollback, running ahead of the jump bound is a forward jump. Without a usable anchor, a wall clock more
        /// than two minutes behind the high-water mark is a rollback.
        /// </summary>
        public static ClockVerdict Assess(ClockGuardState s, ClockObs o)
        {
            var hwm = s.HwmMs;
            if (SameBoot(s.Anchor, o))
            {
                var a = s.Anchor!;
                var dMono = o.MonoMs - a.MonoMs;
                // Predicted time is the reference plus elapsed monotonic time; e.g. ref 1,000,000
                // and 5,000 ms elapsed predict 1,005,000.
                var predicted = a.RefMs + dMono;
                // Removes the skew recorded at anchoring, so a wall clock running 3,000 ms fast
                // with offset 3,000 calibrates to the reference scale.
                var calibrated = o.WallMs - a.OffsetMs;
                var delta = calibrated - predicted;
                var status = delta < -ClockParams.Tol(dMono) ? "clock_rollback"
                    : delta > ClockParams.Jump(dMono) ? "clock_jump_forward" : "ok";
                // On a bad verdict the calibrated wall clock is distrusted, so the reported time
                // falls back to the prediction and the high-water mark is not raised by the wall
                // clock.
                return status == "ok"
                    ? new ClockVerdict(status, Math.Max(hwm, calibrated), Max(hwm, calibrated, predicted), calibrated, true)
                    : new ClockVerdict(status, hwm, Math.Max(hwm, predicted), predicted, true);
            }
            // Without a same-boot anchor, a stale anchor's offset is still applied; with no anchor
            // at all the raw wall clock is used.
            var cross = o.WallMs - (s.Anchor?.OffsetMs ?? 0);
            return cross >= hwm - 120_000
                ? new ClockVerdict("ok_unanchored", Math.Max(hwm, cross), Math.Max(hwm, cross), cross, false)
                : new ClockVerdict("clock_rollback", hwm, hwm, hwm, false);
        }

        /// <summary>
        /// Advances the state from a reference. A cloud reference re-anchors and pulls the high-water mark back to itself when that mark
        /// lies more than two minutes ahead; bridge and LAN peer references must report a healthy status and may not lie more than two
        /// minutes behind the high-water mark; a human entry always succeeds.
        /// </summary>
        public static (ClockGuardState State, string Deny) Apply(ClockGuardState s, ClockObs o, ClockReference r)
        {
            switch (r.Source)
            {
                case "cloud":
                    if (r.RefMs <= 0) return (s, "bad_ref");
                    // A high-water mark more than two minutes past the cloud reference is treated
                    // as poisoned and reset to the reference; otherwise it only moves forward.
                    var cloudHwm = s.HwmMs > r.RefMs + 120_000 ? r.RefMs : Math.Max(s.HwmMs, r.RefMs);
                    // Offset is wall minus reference, so later calibration subtracts it to map the
                    // local wall clock onto the reference.
                    return (new ClockGuardState(cloudHwm, new ClockAnchor(r.RefMs, o.MonoMs, o.BootId, r.Source, o.WallMs - r.RefMs)), "");
                case "bridge":
                case "peer":
                {
                    if (r.RefMs <= 0) return (s, "bad_ref");
                    var status = r.RemoteStatus is "ok" or "ok_unanchored";
                    if (!status) return (s, "reference_not_ok");
                    // A peer or bridge cannot pull time back beyond the two-minute slack below the
                    // high-water mark.
                    if (r.RefMs < s.HwmMs - 120_000) return (s, "clock_conflict");
                    return (new ClockGuardState(Math.Max(s.HwmMs, r.RefMs), new ClockAnchor(r.RefMs, o.MonoMs, o.BootId, r.Source, o.WallMs - r.RefMs)), "");
                }
                case "human":
                    // A manual entry takes the local wall clock as the reference, so the offset is
                    // zero.
                    return (new ClockGuardState(Math.Max(s.HwmMs, o.WallMs), new ClockAnchor(o.WallMs, o.MonoMs, o.BootId, r.Source, 0)), "");
                default:
                    return (s, "bad_source");
            }
        }

        /// <summary>
        /// Single admission rule: an autonomous intent (rule arm, reminder arm, timer due) is denied while the
        /// clock is untrusted; a user fact always applies and carries the detected status as a label.
        /// </summary>
        public static (bool Apply, string Status) Admit(ClockVerdict v, bool fact)
        {
            // Facts stay admitted even under a blocking status; the status is kept only as a label
            // when it is one that blocks intents.
            var label = ClockStatuses.BlocksIntents(v.Status);
            if (fact) return (true, label ? v.Status : "");
            return v.IntentsAllowed ? (true, "") : (false, v.Status);
        }

        private static long Max(long a, long b, long c) => Math.Max(a, Math.Max(b, c));
    }
}
