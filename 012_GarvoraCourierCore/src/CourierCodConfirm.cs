using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth.Canon;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/*
 * Confirms a cash order close against the server's own read.
 * The probe is a plain `Func<Task<OrderFile?>>` and the
 * recheck ladder is walked inline over `delaysMs`
 * (`CanonConfirm.VerifyDelaysMs` by default). A run yields
 * `Completion.Unknown` only when no read resolved at all.
 *
 * [DecideOutcome] maps a [CanonOutcome] to the arm the caller
 * fires; [CanonExplanation] renders the collection text for a
 * delivered-but-unpaid read.
 */
public static class CourierCodConfirm
{
    /// <summary>
    /// The recheck ladder ticks, in milliseconds.
    /// </summary>
    public static readonly IReadOnlyList<long> RecheckTicksMs = [20_000, 50_000];

    /// <summary>
    /// The four-way verdict a cash order close can land on once
    /// the server's own read is known.
    /// </summary>
    public enum CanonDecision
    {
        /// <summary>
        /// Delivered and paid.
        /// </summary>
        ConfirmedOk,

        /// <summary>
        /// Delivered but not paid.
        /// </summary>
        NotSaved,

        /// <summary>
        /// The verdict is unknown; re-check.
        /// </summary>
        VerifyUnknownRecheck,

        /// <summary>
        /// Any other outcome — refresh as superseded.
        /// </summary>
        SupersededRefresh,
    }

    /// <summary>
    /// Pure arm-decision for the close's own cash verdict.
    /// </summary>
    /// <param name="outcome">
    /// The outcome the close's final read resolved to.
    /// </param>
    /// <returns>The arm the caller should fire.</returns>
    public static CanonDecision DecideOutcome(CanonOutcome outcome) => outcome switch
    {
        CanonOutcome.Confirmed => CanonDecision.ConfirmedOk,
        CanonOutcome.Unconfirmed => CanonDecision.NotSaved,
        CanonOutcome.Unknown => CanonDecision.VerifyUnknownRecheck,
        _ => CanonDecision.SupersededRefresh,
    };

    /// <summary>
    /// The closed set of outcomes a cash close confirm can end
    /// on; <see cref="AllowsTrackFinish"/> is the caller's "does
    /// this release the upload tracker's final close" predicate
    /// over it.
    /// </summary>
    public abstract record Completion
    {
        /// <summary>
        /// The server's own read flipped — the order is
        /// delivered and paid.
        /// </summary>
        public sealed record Success : Completion
        {
            /// <summary>
            /// The shared, stateless instance.
            /// </summary>
            public static readonly Success Instance = new();
        }

        /// <summary>
        /// The server's read landed delivered and not paid;
        /// carries the rendered explanation.
        /// </summary>
        public sealed record PaymentRejected(string Reason) : Completion;

        /// <summary>
        /// The last read was delivered but its payment state
        /// could not be settled as a rejection.
        /// </summary>
        public sealed record PaymentUnchecked : Completion
        {
            /// <summary>
            /// The shared, stateless instance.
            /// </summary>
            public static readonly PaymentUnchecked Instance = new();
        }

        /// <summary>
        /// The ladder never resolved a single read, so the
        /// caller must ask instead of guessing.
        /// </summary>
        public sealed record Unknown : Completion
        {
            /// <summary>
            /// The shared, stateless instance.
            /// </summary>
            public static readonly Unknown Instance = new();
        }

        /// <summary>
        /// The order went stale while awaiting its confirm.
        /// </summary>
        public sealed record Stale : Completion
        {
            /// <summary>
            /// The shared, stateless instance.
            /// </summary>
            public static readonly Stale Instance = new();
        }

        /// <summary>
        /// The server's read showed the order reassigned to
        /// another courier (or released) while this device
        /// awaited its own confirm.
        /// </summary>
        public sealed record Superseded : Completion
        {
            /// <summary>
            /// The shared, stateless instance.
            /// </summary>
            public static readonly Superseded Instance = new();
        }

        /// <summary>
        /// The budget ran out and the last resolved read was
        /// not delivered.
        /// </summary>
        public sealed record NotDelivered : Completion
        {
            /// <summary>
            /// The shared, stateless instance.
            /// </summary>
            public static readonly NotDelivered Instance = new();
        }
    }

    /// <summary>
    /// Whether the upload tracker's own cash-close verdict
    /// releases its final close: a fully reconciled
    /// (<see cref="Completion.Success"/>), rejection-recorded
    /// (<see cref="Completion.PaymentRejected"/>), or
    /// unchecked
    /// (<see cref="Completion.PaymentUnchecked"/>) outcome
    /// releases; every other outcome stays observational.
    /// </summary>
    public static bool AllowsTrackFinish(Completion? completion) =>
        completion is Completion.Success
            or Completion.PaymentRejected
            or Completion.PaymentUnchecked;

    /// <summary>
    /// Walks the delay ladder, reading the server's own record
    /// at each tick, and maps the evidence to a
    /// <see cref="Completion"/>.
    /// </summary>
    /// <param name="order">
    /// The cash order whose collect amount the final decision
    /// renders.
    /// </param>
    /// <param name="mySub">The closing courier's own sub claim.</param>
    /// <param name="expectedPaidMethod">
    /// The method the close intent asked the server to
    /// record; <c>null</c> means "no expectation".
    /// </param>
    /// <param name="probe">
    /// The one-read probe. Returns <c>null</c> on a transport
    /// error.
    /// </param>
    /// <param name="delaysMs">
    /// The first-attempt-then-recheck ladder.
    /// </param>
    /// <param name="sleep">
    /// The between-read wait seam.
    /// </param>
    /// <param name="ct">
    /// Cancels the in-flight wait.
    /// </param>
    public static async Task<Completion> AwaitCompletionAsync(
        CourierOrder order,
        string? mySub,
        string? expectedPaidMethod,
        Func<Task<OrderFile?>> probe,
        IReadOnlyList<long>? delaysMs = null,
        Func<long, CancellationToken, Task>? sleep = null,
        CancellationToken ct = default
    )
    {
        // Falls back to the shared ladder when the caller passes none; each entry is an absolute
        // offset from the start, not a gap between reads.
        IReadOnlyList<long> delays = delaysMs ?? Garvora.Auth.Canon.CanonConfirm.VerifyDelaysMs;
        // The default wait honours ct, so cancelling during a wait ends the run with an
        // OperationCanceledException instead of a verdict.
        sleep ??= static (ms, token) => Task.Delay(TimeSpan.FromMilliseconds(ms), token);

        // Sum of waits so far; with offsets 0 and 20000 the first read runs at once and the second
        // waits 20000 ms.
        long elapsed = 0;
        OrderFile? lastDet = null;
        CanonVerdict? lastDelivered = null;
        CanonVerdict? lastPaid = null;
        // Stays -1 until some read resolves; the final rejection check compares it with the last
        // ladder index.
        int lastReadTick = -1;
        int tick = 0;
        // An empty ladder makes no read at all and ends as Unknown.
        while (tick < delays.Count)
        {
            long at = delays[tick];
            // An offset at or below the time already spent fires with no wait, so an unsorted
            // ladder reads back to back.
            if (at > elapsed)
            {
                await sleep(at - elapsed, ct).ConfigureAwait(false);
            }

            // Max keeps elapsed from moving backwards when a later offset is smaller than an
            // earlier one.
            elapsed = Math.Max(elapsed, at);
            // A failed read counts as unresolved; only the
            // caller's own cancellation propagates.
            OrderFile? read;
            try
            {
                read = await probe().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                read = null;
            }

            if (read is not null)
            {
                // The verdict is scoped to this courier's sub and the TakenAt of this assignment,
                // which is how a read can prove the claim dead.
                CanonVerdict delivered = CourierCanon.DeliveredVerdict(read, mySub, order.TakenAt);
                // With no expected method, payment counts as matched, so a delivered read alone
                // returns Success.
                CanonVerdict paid = expectedPaidMethod is null
                    // No expectation to compare against.
                    ? CanonVerdict.Confirmed
                    : CourierCanon.CodPaidVerdict(read, expectedPaidMethod);
                // Checked first: a dead claim ends the run at once, whatever the payment verdict
                // says.
                if (delivered == CanonVerdict.Superseded)
                {
                    // The order was reassigned or released
                    // while this device awaited its own confirm.
                    return Completion.Superseded.Instance;
                }

                if (delivered == CanonVerdict.Confirmed && paid == CanonVerdict.Confirmed)
                {
                    return Completion.Success.Instance;
                }

                // A proven unpaid read is decisive on any tick; a method change is only decisive
                // on the last tick.
                if (delivered == CanonVerdict.Confirmed && paid == CanonVerdict.Superseded)
                {
                    // The server read the cash order delivered
                    // and NOT paid.
                    return new Completion.PaymentRejected(
                        CanonExplanation(order, read)
                    );
                }

                // Anything short of decisive is kept and the ladder goes on; a later resolved read
                // overwrites these, a failed read leaves them.
                lastDet = read;
                lastDelivered = delivered;
                lastPaid = paid;
                lastReadTick = tick;
            }

            tick++;
        }

        // Every attempt errored: no evidence at all.
        if (lastDet is null)
        {
            // Unknown is kept for the case where no read resolved at all, so the caller asks
            // rather than guesses.
            return Completion.Unknown.Instance;
        }

        // The oracle resolved evidence but the order isn't
        // delivered.
        if (lastDelivered != CanonVerdict.Confirmed)
        {
            // The latest resolved read, not any earlier one, decides: delivered on an early tick
            // but not on a later one still ends here.
            return Completion.NotDelivered.Instance;
        }

        // Last read delivered: a rejection only when the final
        // tick itself resolved with that verdict.
        CanonVerdict? k = lastPaid;
        // A method change seen on an earlier tick, with the final read failing, falls through to
        // PaymentUnchecked.
        if (k == CanonVerdict.Superseded
            && lastReadTick == delays.Count - 1)
        {
            // lastDet was checked for null above, so the forgiving operator cannot hide a null
            // here.
            OrderFile det = lastDet!;
            return new Completion.PaymentRejected(
                CanonExplanation(order, det)
            );
        }

        // Covers a delivered last read whose payment verdict is neither a match nor a proven
        // rejection settled on the final tick.
        return Completion.PaymentUnchecked.Instance;
    }

    /// <summary>
    /// The cash verdict's render off the final read: an
    /// ask-cashier plan renders its reason, a collect plan
    /// renders <c>canon-clean:</c> plus the amount, anything
    /// else renders <c>canon-clean:nothing</c>.
    /// </summary>
    public static string CanonExplanation(
        CourierOrder order,
        OrderFile det
    )
    {
        // The plan is built from the fresh read, with status and update time from it when present
        // and the cached order's values otherwise.
        CodCollection plan = CourierFeed.Assemble(
                new CachedOrderRef(
                    order.OrderId,
                    order.LocationId,
                    order.OrderNumber ?? 0,
                    det.Status ?? order.Status,
                    null,
                    order.Total,
                    det.UpdatedAt ?? order.UpdatedAt,
                    null,
                    null
                ),
                det,
                null,
                order.Domain
            )
            .CodCollectionPlan();

        // An ask-cashier plan returns its reason without the canon-clean prefix.
        if (plan is CodCollection.AskCashier ask)
        {
            return ask.Reason;
        }

        if (plan is CodCollection.Collect c)
        {
            // The amount is rendered with a trailing .0 for whole numbers, so 12 gives
            // canon-clean:12.0.
            return "canon-clean:" + KotlinDouble(c.Amount);
        }

        return "canon-clean:nothing";
    }

    /// <summary>
    /// Renders any value whose
    /// <c>ToString("R", InvariantCulture)</c> lacks a
    /// <c>.</c>, <c>E</c>, <c>Infinity</c>, or <c>NaN</c>
    /// marker with a <c>.0</c> suffix (e.g.
    /// <c>12.0</c> renders as <c>"12.0"</c>, where
    /// <c>ToString()</c> alone renders <c>"12"</c>).
    /// </summary>
    internal static string KotlinDouble(double d)
    {
        // R with the invariant culture keeps a round-trippable form and a dot as the decimal
        // separator on every device locale.
        string s = d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // Exponent forms such as 1E+16 and the infinity and NaN texts are left as they are, since
        // a .0 suffix would not read as a number.
        if (!s.Contains('.')
            && !s.Contains('E')
            && !s.Contains("Infinity")
            && !s.Equals("NaN", StringComparison.Ordinal))
        {
            return s + ".0";
        }

        return s;
    }
}
