/*
 * Builds the autonomy outlook as toned text lines in a fixed order: pass days and renewal, storage
 * runway, then cloud-send progress, each section added only when its input is present, so the list
 * may be empty. Templates come from PosText keys with English fallbacks and are filled through
 * PosText.Fill; the caller's date and time functions do all formatting.
 */
using Garvora.Pos.Autonomy;

namespace Garvora.Pos.Offline;

/// <summary>The plain-language lines of the offline-autonomy outlook: how long this device can
/// run on its own. Everything here is a pure function of inputs the callers already hold — no
/// clock read, no device query.</summary>
public static class OfflineOutlook
{
    /// <summary>The ceiling for the storage day figure on the outlook.</summary>
    public const int DaysShownMax = 9999;

    /// <summary>
    /// Each accessor looks up one key on t with an English template whose braced names match the
    /// pairs Lines passes to PosText.Fill.
    /// </summary>
    public static string DaysLeft(PosText t) =>
        t["AutonomyAutonomyLeft", "Offline reserve left: {n} days"];

    public static string RenewAuto(PosText t) =>
        t["WinAutonomyRenewAuto", "Passes renew themselves once a day while someone is signed in online · last renewal {time}"];

    public static string RenewSignIn(PosText t) =>
        t["WinAutonomyRenewSignIn", "Sign in online to renew the passes — otherwise new sales without internet stop on {date}"];

    public static string RenewFailed(PosText t) =>
        t["WinAutonomyRenewFailed", "Automatic renewal failed ({error}) — will retry"];

    public static string StorageDays(PosText t) =>
        t["AutonomyStorageDays", "Free space will last about {n} days"];

    public static string StorageLowDays(PosText t) =>
        t["WinAutonomyStorageLowDays", "Storage will last only about {n} days — free up space on this computer"];

    public static string StorageLow(PosText t) =>
        t["SyncHealthStorageLow", "Device storage is almost full — free up space"];

    public static string Drain(PosText t) =>
        t["WinAutonomyDrain", "Sending to the cloud: {done} of {total} · done by about {time}"];

    public static string DrainWaiting(PosText t) =>
        t["WinAutonomyDrainWaiting", "Waiting to be sent to the cloud: {n} — new sales go first"];

    /// <summary>The outlook lines for the given inputs: pass validity and its renewal, storage,
    /// and the send-to-cloud progress.</summary>
    public static IReadOnlyList<AutonomyLine> Lines(
        BundleFacts? facts, RenewState? renew, bool sessionLive, long nowMs,
        StorageOutlook? storage, DrainView? drain, PosText? text,
        Func<long, string> date, Func<long, string> time)
    {
        // A null text falls back to English.
        var t = text ?? PosText.En;
        var lines = new List<AutonomyLine>();
        if (facts is not null && BundleRenewal.DaysLeft(facts, nowMs) is { } daysLeft)
        {
            var expMs = facts.ExpSec * 1000L;
            // An expired pass yields no pass or renewal line at all, even when DaysLeft returned a
            // value.
            if (expMs > nowMs)
            {
                // Three days is 259,200,000 ms; with expiry two days away the days line is Warn
                // and a sign-in line is Bad.
                var expiring = expMs - nowMs < 3L * 24 * 3600 * 1000;
                lines.Add(new AutonomyLine(
                    PosText.Fill(DaysLeft(t), ("n", (long)daysLeft)),
                    expiring ? AutonomyTone.Warn : AutonomyTone.Info));
                // Precedence: a recorded failure first, its error cut to 80 characters; then a
                // missing or awaited session; otherwise Ok with the last renewal time, or a dash
                // when none is recorded.
                if (renew is { LastError: { } err } && renew.Failures > 0)
                    lines.Add(new AutonomyLine(
                        PosText.Fill(RenewFailed(t), ("error", err.Length > 80 ? err[..80] : err)),
                        AutonomyTone.Warn));
                else if (!sessionLive || renew?.WaitingForSession == true)
                    lines.Add(new AutonomyLine(
                        PosText.Fill(RenewSignIn(t), ("date", date(expMs))),
                        expiring ? AutonomyTone.Bad : AutonomyTone.Warn));
                else
                    lines.Add(new AutonomyLine(
                        PosText.Fill(RenewAuto(t), ("time", renew is { LastOkMs: > 0 } r ? time(r.LastOkMs) : "—")),
                        AutonomyTone.Ok));
            }
        }
        if (storage is not null)
        {
            if (storage.DaysLeft is { } d)
            {
                // Example: 12.7 days shows 12; 20000.5 days shows the 9999 ceiling.
                var n = (long)Math.Min(DaysShownMax, Math.Floor(d));
                lines.Add(storage.Low
                    ? new AutonomyLine(PosText.Fill(StorageLowDays(t), ("n", n)), AutonomyTone.Bad)
                    : new AutonomyLine(PosText.Fill(StorageDays(t), ("n", n)), AutonomyTone.Info));
            }
            else if (storage.Low)
            {
                lines.Add(new AutonomyLine(StorageLow(t), AutonomyTone.Bad));
            }
        }
        // With an ETA the progress line shows done, total and finish time; without one only the
        // waiting count shows, as a warning.
        if (drain is { Visible: true })
            lines.Add(drain.EtaMs is { } eta
                ? new AutonomyLine(PosText.Fill(Drain(t), ("done", (object)drain.Done), ("total", (object)drain.Total), ("time", time(eta))), AutonomyTone.Info)
                : new AutonomyLine(PosText.Fill(DrainWaiting(t), ("n", (object)drain.Waiting)), AutonomyTone.Warn));
        return lines;
    }
}
