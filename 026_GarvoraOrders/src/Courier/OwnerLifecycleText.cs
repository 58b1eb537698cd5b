/*
 * Maps lifecycle reason codes and rejection codes to localization keys, then resolves those keys
 * through the OrdersText indexer. Reason and Reject pick a key and look it up. StateLine chooses a
 * text by action phase and falls back to Reject for any other phase. UnassignAfterPickup joins the
 * generic rejection text with the return-to-venue button label.
 */
using Garvora.Orders.Logic;

namespace Garvora.Orders.Courier;

/// <summary>
/// Відображення кодів життєвого циклу для кабінету закладу.
/// Лише ключі локалізації — без поверхневих текстів.
/// </summary>
public static class OwnerLifecycleText
{
    /// <summary>
    /// Trims first, so " refused " maps like "refused". A null code stays null through ?. and, like
    /// any unlisted code, falls to LifecycleReasonOther.
    /// </summary>
    public static string ReasonKey(string code)
        => (code?.Trim()) switch
        {
            "no_answer" => "LifecycleReasonNoAnswer",
            "wrong_address" => "LifecycleReasonWrongAddress",
            "refused" => "LifecycleReasonRefused",
            "access_denied" => "LifecycleReasonAccessDenied",
            "customer_unavailable" => "LifecycleReasonCustomerUnavailable",
            "courier_issue" => "LifecycleReasonCourierIssue",
            "dispatcher" => "LifecycleReasonDispatcher",
            "order_cancelled" => "LifecycleReasonOrderCancelled",
            _ => "LifecycleReasonOther"
        };

    /// <summary>
    /// Does not trim, so " changed" gets LifecycleRejGeneric, as null does. Pairs share a key:
    /// "order_closed" and "not_picked_up" both give LifecycleRejClosed.
    /// </summary>
    public static string RejectKey(string code)
        => code switch
        {
            "stale_assignment" => "LifecycleRejStale",
            "order_closed" or "not_picked_up" => "LifecycleRejClosed",
            "attempt_open" => "LifecycleRejAttemptOpen",
            "no_open_attempt" => "LifecycleRejNoOpenAttempt",
            "return_open" => "LifecycleRejReturnOpen",
            "no_open_return" => "LifecycleRejNoOpenReturn",
            "self_receive" => "LifecycleSelfReceive",
            "unauthorized" or "write_forbidden" => "LifecycleRejForbidden",
            "no_credentials" => "LifecycleRejNoSession",
            "changed" => "LifecycleDialogStale",
            "read" => "LifecycleReadError",
            _ => "LifecycleRejGeneric"
        };

    /// <summary>
    /// The text for a key comes entirely from whatever s returns for it.
    /// </summary>
    public static string Reason(OrdersText s, string code) => s[ReasonKey(code)];

    /// <summary>
    /// StateLine calls this with the action's RejectCode for any phase except sending, waiting,
    /// unconfirmed or unknown.
    /// </summary>
    public static string Reject(OrdersText s, string code) => s[RejectKey(code)];

    /// <summary>
    /// Відмова зняття після видачі: загальна відмова з підказкою про дію «Повернути в заклад».
    /// </summary>
    public static string UnassignAfterPickup(OrdersText s)
        => s["LifecycleRejGeneric"] + " · ↩\uFE0E " + s["LifecycleBtnReturnToVenue"];

    /// <summary>Рядок стану дії та ознака, що дія вже завершена.</summary>
    public static (string, bool) StateLine(OrdersText s, OwnerLifecycle.ActionState a)
        => a.Phase switch
        {
            OwnerLifecycle.ActionPhase.Sending or OwnerLifecycle.ActionPhase.Waiting => (s["LifecycleStatePending"], false),
            OwnerLifecycle.ActionPhase.Unconfirmed => (s["LifecycleStateUnconfirmed"], true),
            OwnerLifecycle.ActionPhase.Unknown => (s["LifecycleReadError"], true),
            _ => (Reject(s, a.RejectCode), true)
        };
}
