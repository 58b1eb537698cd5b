/*
 * Maps courier-side values (notices, errors, statuses, feed alerts, lifecycle phases and reject
 * codes, reason codes, payment plans) to text-table keys, each through a switch whose fallback arm
 * still yields a key for any unlisted value. All() runs the same functions over enum values and
 * fixed sample inputs, then appends literal keys, giving the list a parity suite checks against
 * translations. Several keys are shared between functions (LcDialogStale, OrderUnavailable,
 * FeedStale, PaymentRejected), so All() can yield duplicates.
 */
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;
using Garvora.Delivery.Tracking;

namespace Garvora.Courier.Core;

/// <summary>
/// Сюита должна увидеть ровно те ключи, которые показывает ПО — иначе переводной тест о паритете
/// покрывал бы не ту таблицу.
/// </summary>
public static class CourierTextKeys
{
    /// <summary>
    /// The discard arm falls back to ActionNotSaved, so a notice value without its own arm shows
    /// the generic not-saved text instead of failing.
    /// </summary>
    public static string Notice(CourierNotice n) => n switch
    {
        CourierNotice.NotSaved => "ActionNotSaved",
        CourierNotice.VerifyUnknown => "ActionVerifyUnknown",
        CourierNotice.Superseded => "ActionSuperseded",
        CourierNotice.PaymentRejected => "PaymentRejected",
        CourierNotice.PaymentUnchecked => "PaymentUnchecked",
        CourierNotice.PendingRecheck => "ActionPendingBlocked",
        CourierNotice.LifecycleChanged => "LcDialogStale",
        CourierNotice.HandedOver => "OrderHandedOver",
        CourierNotice.Unassigned => "OrderUnavailable",
        _ => "ActionNotSaved"
    };

    /// <summary>
    /// Only WithColleague gets its own key; every other reason shares OrderUnavailable, the same
    /// key the Unassigned notice uses.
    /// </summary>
    public static string DeepLinkUnavailable(CourierDeepLink.UnavailableReason r)
        => r == CourierDeepLink.UnavailableReason.WithColleague ? "OrderTakenByOther" : "OrderUnavailable";

    /// <summary>
    /// Errors other than Load and Stale reuse ActionNotSaved; Stale shares FeedStale with the empty
    /// state and the stale feed alert.
    /// </summary>
    public static string Error(CourierError e) => e switch
    {
        CourierError.Load => "LoadError",
        CourierError.Stale => "FeedStale",
        _ => "ActionNotSaved"
    };

    /// <summary>
    /// Any route error except NeedStops shows the generic RouteError key.
    /// </summary>
    public static string RouteError(CourierRouteError e) => e switch
    {
        CourierRouteError.NeedStops => "RouteNeedsStops",
        _ => "RouteError"
    };

    /// <summary>
    /// Any status not listed falls through to StatusNew.
    /// </summary>
    public static string Status(CourierStatusKind k) => k switch
    {
        CourierStatusKind.AwaitingPickup => "StatusAwaitingPickup",
        CourierStatusKind.Delivering => "StatusDelivering",
        CourierStatusKind.Delivered => "StatusDelivered",
        CourierStatusKind.Returning => "StatusReturning",
        CourierStatusKind.Cancelled => "StatusCancelled",
        CourierStatusKind.InProgress => "StatusInProgress",
        _ => "StatusNew"
    };

    /// <summary>
    /// Every value other than Late maps to UrgencyRisk; All() passes only Risk and Late here.
    /// </summary>
    public static string Urgency(DeliveryUrgency u) => u == DeliveryUrgency.Late ? "UrgencyLate" : "UrgencyRisk";

    public static string EmptyTitle(EmptyKind k) => k switch
    {
        EmptyKind.FeedStale => "FeedStale",
        EmptyKind.FeedUnavailable => "FeedUnavailable",
        _ => "EmptyActive"
    };

    public static string EmptyHint(EmptyKind k) => k switch
    {
        EmptyKind.FeedStale => "FeedStaleHint",
        EmptyKind.FeedUnavailable => "FeedUnavailableHint",
        _ => "EmptyActiveHint"
    };

    /// <summary>
    /// Partial carries a hint only when hintIncomplete is set, e.g. Alert(Partial, false) gives
    /// (FeedPartial, null); any alert other than Stale and Partial gets FeedIncomplete with the
    /// unavailable hint.
    /// </summary>
    public static (string Title, string? Hint) Alert(FeedAlert a, bool hintIncomplete) => a switch
    {
        FeedAlert.Stale => ("FeedStale", "FeedStaleHint"),
        FeedAlert.Partial => ("FeedPartial", hintIncomplete ? "FeedIncomplete" : null),
        _ => ("FeedIncomplete", "FeedUnavailableHint")
    };

    public static string Section(CourierSectionKind k) => k switch
    {
        CourierSectionKind.MyActive => "SectionMyActive",
        CourierSectionKind.Ready => "SectionReady",
        CourierSectionKind.Preparing => "SectionPreparing",
        _ => "SectionDeliveredToday"
    };

    /// <summary>
    /// OnlinePending and OnlinePaid share PayOnline; any other badge falls to PayCash.
    /// </summary>
    public static string Payment(CourierPaymentBadge p) => p switch
    {
        CourierPaymentBadge.CardOnDelivery => "PayCardOnDelivery",
        CourierPaymentBadge.OnlinePending or CourierPaymentBadge.OnlinePaid => "PayOnline",
        _ => "PayCash"
    };

    /// <summary>
    /// Returns null for lines that have no text, so callers and All() must skip null.
    /// </summary>
    public static string? LifecycleLine(CourierLifecycleLine l) => l switch
    {
        CourierLifecycleLine.WaitUntil => "LcWaitUntil",
        CourierLifecycleLine.WaitOver => "LcWaitOver",
        CourierLifecycleLine.Returning => "LcReturning",
        CourierLifecycleLine.ReturningCancelled => "LcReturningCancelled",
        _ => null
    };

    /// <summary>
    /// Rejected delegates to LifecycleReject with the state's code; Sending and any other unlisted
    /// phase show LcStatePending.
    /// </summary>
    public static string LifecycleState(CourierLifecycle.ActionState s) => s.Phase switch
    {
        CourierLifecycle.ActionPhase.Rejected => LifecycleReject(s.RejectCode),
        CourierLifecycle.ActionPhase.Unconfirmed => "LcStateUnconfirmed",
        CourierLifecycle.ActionPhase.Unknown => "LcStateUnknown",
        _ => "LcStatePending"
    };

    /// <summary>Неизвестный код — общий отказ без самого кода на экран.</summary>
    public static string LifecycleReject(string? code) => code switch
    {
        "stale_assignment" => "LcRejStale",
        "order_closed" => "LcRejClosed",
        "attempt_open" => "LcRejAttemptOpen",
        "no_open_attempt" => "LcRejNoOpenAttempt",
        "return_open" => "LcRejReturnOpen",
        "no_open_return" => "LcRejNoOpenReturn",
        "dialog_stale" => "LcDialogStale",
        "unauthorized" or "write_forbidden" => "LcRejForbidden",
        "no_credentials" => "LcRejNoSession",
        _ => "LcRejGeneric"
    };

    /// <summary>
    /// Причины попытки (<c>CourierLifecycle</c>) и возврата (<see cref="CourierReasons.Return"/>);
    /// неизвестный код показывается как «другое».
    /// </summary>
    public static string Reason(string code) => code switch
    {
        "no_answer" => "LcReasonNoAnswer",
        "wrong_address" => "LcReasonWrongAddress",
        "refused" => "LcReasonRefused",
        "access_denied" => "LcReasonAccessDenied",
        "customer_unavailable" => "LcCustomerUnavailable",
        "courier_issue" => "LcReasonCourierIssue",
        _ => "LcReasonOther"
    };

    public static string TrackPublish(TrackPublishStatus s)
        => s == TrackPublishStatus.Unsupported ? "TrackPublishUnsupported" : "TrackPublishFailed";

    public static string PendingTitle(CourierPending.Entry e)
        => e.PaymentRejected ? "PaymentRejected"
         : e.PaymentUnchecked ? "PendingActionPaymentUnchecked"
         : "PendingActionTitle";

    /// <summary>
    /// Nothing is split by its Paid flag: Nothing(true) gives AlreadyPaid, Nothing(false) falls to
    /// NoPaymentDue.
    /// </summary>
    public static string PodPayment(CodCollection plan) => plan switch
    {
        CodCollection.Collect => "PaymentCollected",
        CodCollection.AskCashier => "AskCashier",
        CodCollection.Nothing { Paid: true } => "AlreadyPaid",
        _ => "NoPaymentDue"
    };

    /// <summary>Способ учёта наличных: карта учитывается как <c>card-on-delivery</c>.</summary>
    public static string? PodMethod(string method) => method switch
    {
        "cash" => "CollectCash",
        "card-on-delivery" => "CollectCard",
        _ => null
    };

    /// <summary>Все ключи — кандидаты в сюиту; сама сюита только проверяет их наличие.</summary>
    public static IEnumerable<string> All()
    {
        // Enums are expanded with Enum.GetValues, so a value that reaches a fallback arm still
        // contributes the fallback key.
        foreach (CourierNotice n in Enum.GetValues<CourierNotice>()) yield return Notice(n);
        foreach (CourierDeepLink.UnavailableReason r in Enum.GetValues<CourierDeepLink.UnavailableReason>()) yield return DeepLinkUnavailable(r);
        foreach (CourierError e in Enum.GetValues<CourierError>()) yield return Error(e);
        foreach (CourierRouteError e in Enum.GetValues<CourierRouteError>()) yield return RouteError(e);
        foreach (CourierStatusKind k in Enum.GetValues<CourierStatusKind>()) yield return Status(k);
        foreach (DeliveryUrgency u in new[] { DeliveryUrgency.Risk, DeliveryUrgency.Late }) yield return Urgency(u);
        foreach (EmptyKind k in Enum.GetValues<EmptyKind>()) { yield return EmptyTitle(k); yield return EmptyHint(k); }
        // Both flag values are tried per alert because the Partial hint appears only when the flag
        // is true; a null hint is skipped.
        foreach (FeedAlert a in Enum.GetValues<FeedAlert>())
            foreach (bool h in new[] { false, true })
            {
                (string title, string? hint) = Alert(a, h);
                yield return title;
                if (hint is not null) yield return hint;
            }
        foreach (CourierSectionKind k in Enum.GetValues<CourierSectionKind>()) yield return Section(k);
        foreach (CourierPaymentBadge p in Enum.GetValues<CourierPaymentBadge>()) yield return Payment(p);
        foreach (CourierLifecycleLine l in Enum.GetValues<CourierLifecycleLine>())
        {
            string? key = LifecycleLine(l);
            if (key is not null) yield return key;
        }
        // Reject codes are strings, so a fixed list is fed; "other" hits the fallback arm and
        // yields LcRejGeneric, and "unauthorized" is not needed since it maps to the same key as
        // write_forbidden.
        foreach (string code in new[]
        {
            "stale_assignment", "order_closed", "attempt_open", "no_open_attempt", "return_open"
            , "no_open_return", "dialog_stale", "write_forbidden", "no_credentials", "other"
        }) yield return LifecycleReject(code);
        // Rejected is left out here; its keys come from the reject-code loop above.
        foreach (CourierLifecycle.ActionPhase p in new[]
        {
            CourierLifecycle.ActionPhase.Sending,
            CourierLifecycle.ActionPhase.Unconfirmed,
            CourierLifecycle.ActionPhase.Unknown
        }) yield return LifecycleState(new CourierLifecycle.ActionState("x", p));
        // Reason keys are driven by the attempt and return code lists, so LcReasonOther is yielded
        // only if some listed code falls to the fallback arm.
        foreach (string r in CourierLifecycle.AttemptReasons.Concat(CourierReasons.Return)) yield return Reason(r);
        foreach (TrackPublishStatus s in new[] { TrackPublishStatus.Unsupported, TrackPublishStatus.Failed })
            yield return TrackPublish(s);
        // PendingTitle has no enum to walk: its two own keys are listed here, and its
        // PaymentRejected key already comes from Notice.
        yield return "PendingActionTitle";
        yield return "PendingActionPaymentUnchecked";
        yield return "CheckOrderState";
        // One sample of each plan case is built so every PodPayment arm, both Paid flags included,
        // is reached; the amount and text inside the samples do not affect the key.
        foreach (CodCollection plan in new CodCollection[]
                 {
                     new CodCollection.Collect(1), new CodCollection.AskCashier("x"),
                     new CodCollection.Nothing(true), new CodCollection.Nothing(false)
                 }) yield return PodPayment(plan);
        // The null-forgiving operator holds because both methods have arms in PodMethod; any other
        // method string would return null.
        yield return PodMethod("cash")!;
        yield return PodMethod("card-on-delivery")!;
        // Keys with no mapping function in this class are appended as literals.
        yield return "TakeNeedsFreshData";
        yield return "LcVenueNoCoords";
        yield return "NoCoords";
        yield return "YcSnapshotTitle";
        yield return "YcSnapshotBody";
        yield return "YcSnapshotDataAt";
        yield return "YcSnapshotNever";
        yield return "HistoryPartial";
        yield return "CashToSettle";
    }
}
