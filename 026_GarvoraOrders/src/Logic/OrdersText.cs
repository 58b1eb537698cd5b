using System.Globalization;

namespace Garvora.Orders.Logic;

/// <summary>
/// Translation provider for the pure display seams (<see cref="OrderStatuses"/>,
/// <see cref="OrderDisplay"/>, <see cref="OrderAcceptance"/>). The id-keyed strings
/// ship here as an English default so consumers get a working seam.
/// Internal/wire values stay English regardless — this only translates text
/// the user reads.
///
/// <para>
/// Consumer overrides simply provide a different resolve function: a resolved
/// value wins, unresolved ids fall back to the English table.
/// </para>
/// </summary>
public sealed class OrdersText
{
    /// <summary>
    /// Null means every key falls back to the English table.
    /// </summary>
    private readonly Func<string, string>? resolve;

    /// <summary>
    /// Omitting the resolver gives the same behaviour as En.
    /// </summary>
    public OrdersText(Func<string, string>? resolve = null) => this.resolve = resolve;

    /// <summary>
    /// English default for each id this package's seams read.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> EnTable = new Dictionary<string, string>
    {
        // -- status display words ----------------------------------------
        ["StatusNew"] = "New",
        ["StatusInProgress"] = "In progress",
        ["StatusAwaitingPickup"] = "Awaiting pickup",
        ["StatusPending"] = "Pending",
        ["StatusCompleted"] = "Completed",
        ["StatusCancelled"] = "Cancelled",
        ["StatusPaid"] = "Paid",
        ["StatusReady"] = "Ready",
        ["StatusDelivering"] = "Out for delivery",
        ["StatusDelivered"] = "Delivered",
        ["StatusMerged"] = "Merged",
        ["StatusAwaitingGuest"] = "Awaiting guest",
        ["StatusAwaitingCourier"] = "Awaiting courier",
        ["StatusReturning"] = "Returning to venue",
        ["StateNew"] = "New",
        ["StateAccepted"] = "Accepted",
        ["StatePreparing"] = "Preparing",
        ["StateReady"] = "Ready",
        ["StateServed"] = "Served",
        ["StatePaid"] = "Paid",
        ["StateRejected"] = "Rejected",
        ["StateCancelled"] = "Cancelled",

        // -- order detail ------------------------------------------------
        ["FlashPending"] = "pending",
        ["FlashActionFailed"] = "Action failed",
        ["FlashSentToKitchen"] = "Sent to kitchen",
        ["FlashMarkedCompleted"] = "Marked completed",
        ["FlashMarkedPaid"] = "Marked paid",
        ["FlashAwaitingPickup"] = "Awaiting pickup",
        ["FlashOrderCancelled"] = "Order cancelled",
        ["FlashItemPrefix"] = "Item",
        ["FlashOrderTaken"] = "Order is yours",
        ["FlashCourseFired"] = "Course sent to the kitchen",
        ["FlashFireAtSaved"] = "Course {n} goes to the kitchen at {time}",
        ["FlashScheduleCleared"] = "Time cleared",
        ["FlashKitchenReprint"] = "Kitchen screens will show REPEAT and print a copy",
        ["FlashTableScheduled"] = "The table is served at {time}",
        ["CallReasonBill"] = "Bill requested",
        ["CallReasonWater"] = "Bring water",
        ["CallReasonMenuHelp"] = "Help with the menu",
        ["CallReasonOther"] = "Calling the waiter",
        ["SyncedSecondsAgo"] = "Updated {n} s ago",
        ["SyncedMinutesAgo"] = "Updated {n} min ago",
        // Unconfirmed-write recovery banner/error.
        ["UnconfirmedOrderStatus"] = "Not saved: the server did not apply “{status}” to order #{n}",
        ["UnconfirmedItemStatus"] = "Not saved: the server did not apply “{status}” to “{item}”",
        ["UnconfirmedWaiterCall"] = "Not saved: the server did not clear the waiter call for order #{n}",
        ["NoStaffAccess"] = "No staff access to orders: the action was not sent. Check the connection and retry",
        ["StaffAccessWarning"] = "No staff access to orders",

        // -- orders list refresh -----------------------------------------
        ["ErrorFailedToLoadOrder"] = "Failed to load order",
        ["RefreshFailed"] = "Couldn't refresh orders",
        ["ErrorPrefix"] = "Error",
        ["Offline"] = "Offline",
        ["AuthFailed"] = "Auth failed",

        // -- courier lifecycle -------------------------------------------
        ["FlashCourierAssigned"] = "Assigned by dispatcher",
        ["FlashCourierUnassigned"] = "Removed by dispatcher",
        ["LifecycleBtnReturnToVenue"] = "Return to venue",
        ["LifecycleSelfReceive"] = "The package must be received by another staff member, not by the courier carrying it",
        ["LifecycleReasonNoAnswer"] = "No answer",
        ["LifecycleReasonWrongAddress"] = "Wrong address",
        ["LifecycleReasonRefused"] = "Refused the order",
        ["LifecycleReasonAccessDenied"] = "Cannot get in",
        ["LifecycleReasonOther"] = "Other",
        ["LifecycleReasonCustomerUnavailable"] = "Customer unavailable",
        ["LifecycleReasonCourierIssue"] = "Courier problem",
        ["LifecycleReasonDispatcher"] = "Dispatcher decision",
        ["LifecycleReasonOrderCancelled"] = "Order cancelled",

        // -- courier lifecycle action outcomes ---------------------------
        ["LifecycleRejStale"] = "The assignment has changed — the action was not applied",
        ["LifecycleRejClosed"] = "The order is already closed — the action was not applied",
        ["LifecycleRejAttemptOpen"] = "The previous attempt still awaits the dispatcher’s decision",
        ["LifecycleRejNoOpenAttempt"] = "This attempt has already been decided",
        ["LifecycleRejReturnOpen"] = "The return to the venue is already in progress",
        ["LifecycleRejNoOpenReturn"] = "This return has already been received",
        ["LifecycleRejGeneric"] = "The action was not applied",

        // -- lifecycle dialog stale-guard + catch paths ------------------
        ["LifecycleRejForbidden"] = "No permission for this action — the server refused it",
        ["LifecycleRejNoSession"] = "Your session has expired — sign in again",
        ["LifecycleDialogStale"] = "The order changed while the dialog was open — check it and try again",
        ["LifecycleReadError"] = "Could not read the order — try again",

        // -- unsettled lifecycle command ---------------------------------
        ["LifecycleStatePending"] = "Sent — waiting for confirmation…",
        ["LifecycleStateUnconfirmed"] = "Not confirmed yet — check the order again",
    };

    /// <summary>
    /// Default view: English-only via <see cref="EnTable"/>.
    /// </summary>
    public static OrdersText En { get; } = new(null);

    /// <summary>Localized key; an unresolved key is returned unchanged.</summary>
    public string this[string key]
    {
        // Resolution order: the consumer's value, then English, then the key itself, so a lookup
        // never returns null.
        get
        {
            // A null or empty result from the resolver counts as unresolved.
            var value = resolve?.Invoke(key);
            // A resolver echoing the key back is also treated as unresolved, so the English text
            // still wins over a raw id.
            if (!string.IsNullOrEmpty(value) && value != key) return value;
            // An id missing from both sources is shown raw, which keeps gaps visible rather than
            // blank.
            return EnTable.TryGetValue(key, out var fallback) ? fallback : key;
        }
    }

    /// <summary>
    /// Named placeholder filler: each <c>{name}</c> is replaced with the
    /// invariant-formatted value (e.g. "Order #{n}"). Unknown placeholders are left as-is.
    /// </summary>
    public string Format(string key, params (string name, object value)[] values)
    {
        // The template is looked up first, so placeholders survive translation as long as the
        // translation keeps the same names.
        var result = this[key];
        foreach (var (name, value) in values)
            result = result.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", StringComparison.Ordinal);
        return result;
    }
}
