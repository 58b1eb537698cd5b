using System;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>
/// Customer-facing phase decision, now on sale states: when something is being rung up it shows (the ticket, or the
/// payment QR once the cashier has sent the sale to the terminal), and when the last sale completes it may show
/// “thanks” for a few seconds before going back to idle. The pure, testable part: feed it what the POS knows and
/// the site’s switches, get back the phase.
/// </summary>
public sealed class CustomerScreenStage
{
    /// <summary>Until when “thanks” is shown after a completed sale; <c>null</c> outside that window.</summary>
    public DateTimeOffset? ThanksUntil { get; private set; }

    /// <summary>
    /// The next phase for <paramref name="input"/>: <c>ticket</c>/<c>payment</c> while lines are shown (payment once
    /// the sale is frozen), then — only when the payment was sent and the site wants it — a <c>thanks</c> window
    /// of <paramref name="thanksSeconds"/>, else back to <c>idle</c>.
    /// </summary>
    public string Next(
        CustomerScreenInput input, bool thanksOn, int thanksSeconds, DateTimeOffset now)
    {
        // Lines win over everything, including a running thanks window, so a new sale cuts the
        // thank-you short.
        if (input.Lines.Count > 0)
        {
            ThanksUntil = null;
            return Phase = input.Frozen ? "payment" : "ticket";
        }
        // This reads the previous phase before it is overwritten. Thanks can only follow a payment
        // phase, so a ticket cleared before it was frozen goes straight to idle.
        if (Phase == "payment" && input.PaymentSent && thanksOn)
        {
            // With 5 seconds at 12:00:00 the window ends at 12:00:05. Zero still shows thanks
            // once, until the next call or tick.
            ThanksUntil = now.AddSeconds(thanksSeconds);
            return Phase = "thanks";
        }
        if (Phase == "thanks" && ThanksUntil is { } until && now < until)
            return Phase;
        ThanksUntil = null;
        return Phase = "idle";
    }

    /// <summary>
    /// A timer-driven check (no other input comes once a sale completes but nobody ticks): if the thanks window has
    /// run out, move to idle. Returns <c>true</c> when the phase changed so the caller pushes the picture again
    /// outside the normal moments.
    /// </summary>
    public bool Tick(DateTimeOffset now)
    {
        // The window ends at exactly ThanksUntil, the same bound Next uses.
        if (Phase != "thanks" || ThanksUntil is not { } until || now < until)
            return false;
        ThanksUntil = null;
        Phase = "idle";
        return true;
    }

    /// <summary>Current phase (<c>idle</c> until the sender has decided at least once).</summary>
    public string Phase { get; private set; } = "idle";
}
