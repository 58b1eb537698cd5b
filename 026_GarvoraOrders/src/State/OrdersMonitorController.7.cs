/*
 * These classes hold the captured state behind optimistic edits to orders: each one applies a
 * change to the detail or list view at once, and later settles or undoes it once the server
 * replies. Every rewrite copies the record with `with` and then assigns the changed members on
 * that copy. Snapshots such as open, before, beforeDetail and previous keep the pre-edit values,
 * and the rollback paths restore from them. The confirmation path runs ConfirmClosure, which polls
 * through VerdictClosure and, when the action is not confirmed, uses NoticeClosure to build a
 * retryable notice. The owner's _lock guards _waiterOverrides and _confirmJobs.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Orders.Confirm;
using Garvora.Orders.Logic;
using Garvora.Auth.Canon;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    private sealed partial class fm
    {
        /// <summary>
        /// Takes ids out of PendingItemActions and ItemOverrides and sets the flash text. It then
        /// swaps each order line for its saved copy in previous, matched by LineId, and keeps the
        /// line as it is when no copy exists. A null order stays null.
        /// </summary>
        internal DetailUi RestoreItems(DetailUi d)
        {
            DetailUi c = d with
            {
                PendingItemActions = new HashSet<string>(d.PendingItemActions.Except(ids)),
                ItemOverrides = OrdersMonitorController.Without(d.ItemOverrides, ids),
                Flash = flash
            };
            OrderFile a = d.Order;
            // e refers to the same object as c, so assigning e.Order below changes the record that
            // is returned.
            DetailUi e = c;
            OrderFile f;
            if ((object)a == null)
            {
                f = null;
            }
            else
            {
                // The shallow copy lets Items be replaced without touching d.Order, which other
                // views of the old state may still hold.
                f = a with
                {

                };
                f.Items = a.Items.Select((OrderItem i) => previous.GetValueOrDefault(i.LineId) ?? i).ToList();
            }

            e.Order = f;
            return c;
        }

        /// <summary>
        /// Uses the same lookup as RestoreItems, for one line at a time.
        /// </summary>
        internal OrderItem RestoreItem(OrderItem i)
        {
            return previous.GetValueOrDefault(i.LineId) ?? i;
        }
    }

    /// <summary>
    /// Holds the state for firing the selected lines of a course: set and ids both hold the chosen
    /// LineIds, and held is the override recorded for each of them.
    /// </summary>
    private sealed class FireCourseClosure
    {
        public HashSet<string> @set;

        public OrderFile open;

        public List<string> ids;

        public ItemHeldOverride held;

        public OrdersMonitorController owner;

        public OrderSummary o;

        public string flash;

        public Func<OrderItem, OrderItem> unholdItem;

        public Func<IReadOnlyDictionary<string, ItemOverride>, string, IReadOnlyDictionary<string, ItemOverride>> addHeld;

        public FireCourseClosure()
        {
        }

        internal bool IsSelected(OrderItem i)
        {
            return @set.Contains(i.LineId);
        }

        /// <summary>
        /// The optimistic step clears Held on the selected lines of the open snapshot, keeps
        /// d.Order when there is no snapshot, records held for every id and marks the ids as
        /// pending.
        /// </summary>
        internal DetailUi ApplyOptimistic(DetailUi d)
        {
            DetailUi c = d with
            {

            };
            DetailUi e = c;
            OrderFile l;
            if ((object)open != null)
            {
                l = open with
                {

                };
                l.Items = open.Items.Select((OrderItem i) => (!@set.Contains(i.LineId)) ? i : (i with
                {
                    Held = false
                })).ToList();
            }
            else
            {
                l = d.Order;
            }

            e.Order = l;
            // Folds the ids into the override map in order; for example, ids [a, b] gives
            // With(With(overrides, a, held), b, held).
            c.ItemOverrides = ids.Aggregate(d.ItemOverrides, (IReadOnlyDictionary<string, ItemOverride> acc, string id) => OrdersMonitorController.With(acc, id, held));
            c.PendingItemActions = new HashSet<string>(d.PendingItemActions.Concat(ids));
            return c;
        }

        /// <summary>
        /// Applies the same per-line rule as ApplyOptimistic, so lines outside the selection come
        /// back as the same instance.
        /// </summary>
        internal OrderItem Unhold(OrderItem i)
        {
            if (!@set.Contains(i.LineId))
            {
                return i;
            }

            return i with
            {
                Held = false
            };
        }

        internal IReadOnlyDictionary<string, ItemOverride> AddHeld(IReadOnlyDictionary<string, ItemOverride> acc, string id)
        {
            return OrdersMonitorController.With(acc, id, held);
        }

        internal void Fire()
        {
            owner.FireCourseAsync(o, ids);
        }

        /// <summary>
        /// Removes only this course's ids, so pending markers left by other in-flight item actions
        /// stay in place.
        /// </summary>
        internal DetailUi ClearPending(DetailUi d)
        {
            return d with
            {
                PendingItemActions = new HashSet<string>(d.PendingItemActions.Except(ids)),
                Flash = flash
            };
        }
    }

    private sealed class OrderActionClosure
    {
        public OrderFile open;

        public Func<OrderFile, OrderFile> optimistic;

        public OrderSummary o;

        public string flash;

        public SignalResult res;

        public OrderActionClosure()
        {
        }

        /// <summary>
        /// The optimistic function runs on the open snapshot and not on the current d.Order.
        /// PendingOrderAction stays true until Settle clears it.
        /// </summary>
        internal DetailUi ApplyOptimistic(DetailUi d)
        {
            return d with
            {
                Order = ((open != null) ? optimistic(open) : d.Order),
                PendingOrderAction = true
            };
        }

        /// <summary>
        /// Settle always clears the pending flag and sets the flash text. The kitchen fields and
        /// DineIn are put back from open only when the call failed, a snapshot exists and the
        /// detail still shows the same order, compared without regard to case.
        /// </summary>
        internal DetailUi Settle(DetailUi d)
        {
            OrderFile a = d.Order;
            bool b = (object)a != null && string.Equals(a.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase);
            DetailUi e = d with
            {
                PendingOrderAction = false,
                Flash = flash
            };
            DetailUi f = e;
            OrderFile g;
            if (!res.Success & b && open != null)
            {
                g = a with
                {

                };
                g.KitchenFireAt = open.KitchenFireAt?.DeepClone();
                g.KitchenReprint = open.KitchenReprint?.DeepClone();
                g.DineIn = open.DineIn;
            }
            else
            {
                // When nothing needs to be restored, the current order, which may be null, is kept
                // as it is.
                g = a;
            }

            f.Order = g;
            return e;
        }
    }

    /// <summary>
    /// before and beforeDetail keep the waiter as it was before the take, in the list and in the
    /// detail, for use when the call fails.
    /// </summary>
    private sealed class TakeOrderClosure
    {
        public OrderSummary o;

        public OrdersMonitorController owner;

        public OrderFile od;

        public OrderWaiter waiter;

        public string sub;

        public string name;

        public OrderSummary before;

        public OrderWaiter beforeDetail;

        public Func<OrderSummary, OrderSummary> restoreOrder;

        public Func<OrdersUi, OrdersUi> restoreOrders;

        public TakeOrderClosure()
        {
        }

        internal bool IsOrder(OrderSummary x)
        {
            return x.OrderId == o.OrderId;
        }

        /// <summary>
        /// Reapplies the controller's waiter overrides to the whole list.
        /// </summary>
        internal OrdersUi ApplyOverrides(OrdersUi u)
        {
            return u with
            {
                Orders = owner.WithWaiterOverrides(u.Orders)
            };
        }

        internal DetailUi ApplyWaiter(DetailUi x)
        {
            return x with
            {
                Order = od with
                {
                    Waiter = waiter
                }
            };
        }

        /// <summary>
        /// Calls the take endpoint. If the call fails, it drops the waiter override, restores the
        /// list entry and, if the same order is still open, restores the detail waiter too.
        /// </summary>
        internal async Task<(SignalResult Result, string Toast)> TakeAsync()
        {
            SignalResult result = await owner.Actions.TakeOrderAsync(owner.OrderFolder(o.LocationId), o.OrderId, sub, name, default(CancellationToken));
            if (!result.Success)
            {
                WaiterRollbackClosure rollback = new WaiterRollbackClosure
                {
                    take = this
                };
                // The override map is shared and is changed only while the owner's lock is held.
                using (owner._lock.EnterScope())
                {
                    owner._waiterOverrides.Remove(o.OrderId);
                }

                // The restore delegate is created on first use and kept in restoreOrders for later
                // calls.
                owner.SetOrders(restoreOrders ?? (restoreOrders = RestoreOrders));
                // Reads the detail at rollback time, because the user may have opened another
                // order since the take began.
                rollback.cur = owner.Detail.Order;
                if ((object)rollback.cur != null && rollback.cur.OrderId == o.OrderId)
                {
                    owner.SetDetail(rollback.RestoreWaiter);
                }
            }

            // The toast key is returned whether or not the call succeeded, and the caller gets the
            // result to decide what to do with it.
            return (result, owner.Strings["FlashOrderTaken"]);
        }

        /// <summary>
        /// Only the taken order gets back its WaiterSub and WaiterName, and only when a before
        /// snapshot exists. For example, with before.WaiterName "A", that entry reverts to "A" and
        /// every other entry is left unchanged.
        /// </summary>
        internal OrdersUi RestoreOrders(OrdersUi u)
        {
            return u with
            {
                Orders = u.Orders.Select((OrderSummary x) => (x.OrderId != o.OrderId || (object)before == null) ? x : (x with
                {
                    WaiterSub = before.WaiterSub,
                    WaiterName = before.WaiterName
                })).ToList()
            };
        }

        internal OrderSummary RestoreOrder(OrderSummary x)
        {
            if (!(x.OrderId == o.OrderId) || (object)before == null)
            {
                return x;
            }

            return x with
            {
                WaiterSub = before.WaiterSub,
                WaiterName = before.WaiterName
            };
        }
    }

    /// <summary>
    /// cur is the detail order read when the rollback happens, so the old waiter goes back onto the
    /// current record and not onto the od copy.
    /// </summary>
    private sealed class WaiterRollbackClosure
    {
        public OrderFile cur;

        public TakeOrderClosure take;

        public WaiterRollbackClosure()
        {
        }

        internal DetailUi RestoreWaiter(DetailUi x)
        {
            return x with
            {
                Order = cur with
                {
                    Waiter = take.beforeDetail
                }
            };
        }
    }

    private sealed class ConfirmClosure
    {
        public CancellationTokenSource cts;

        public OrdersMonitorController owner;

        public OrderSummary o;

        public ConfirmTarget target;

        public Action<OrderFile> rollback;

        public OrderItem item;

        public string itemName;

        public Action retry;

        public Action<CanonOutcome> onOutcome;

        public ConfirmClosure()
        {
        }

        /// <summary>
        /// Polls through CanonConfirm.AwaitAsync, with owner._delay and the token of cts, the
        /// source registered for this job. It then acts on the outcome and in every case drops its
        /// job entry.
        /// </summary>
        internal async Task ConfirmAsync(CancellationToken ct)
        {
            VerdictClosure verdict = new VerdictClosure
            {
                confirm = this,
                ct = cts.Token,
                lastFresh = null
            };
            try
            {
                CanonOutcome canonOutcome = await CanonConfirm.AwaitAsync(() => verdict.FetchVerdictAsync(), null, owner._delay, verdict.ct);
                NoticeClosure notice = new NoticeClosure
                {
                    verdict = verdict
                };
                switch (canonOutcome)
                {
                    // A confirmed status action leads to RevertOrderStatus being called with the
                    // last fetched status, or null if no fetch completed.
                    case CanonOutcome.Confirmed:
                        if (target is ConfirmTarget.OrderStatus)
                        {
                            owner.RevertOrderStatus(o.OrderId, verdict.lastFresh?.Status);
                        }

                        break;
                    // rollback gets lastFresh, which is null if no fetch finished before the wait
                    // ended.
                    case CanonOutcome.Unconfirmed:
                        {
                            owner._log.Warn("orders", "canon: действие " + target.Key + " не подтверждено — откат");
                            rollback(verdict.lastFresh);
                            int? num = verdict.lastFresh?.OrderNumber;
                            // Uses the fetched order number when there is one and otherwise falls
                            // back to the summary's number.
                            notice.number = (num.HasValue ? num.GetValueOrDefault() : o.OrderNumber);
                            OrderItem line = item;
                            // With no item given, the line is looked up in the fresh order, but
                            // only for an ItemStatus target.
                            if ((object)line == null)
                            {
                                notice.t = target as ConfirmTarget.ItemStatus;
                                line = ((notice.t == null) ? null : verdict.lastFresh?.Items.FirstOrDefault((OrderItem i) => notice.IsLine(i)));
                            }

                            notice.line = line;
                            string text = itemName ?? owner.ShownItemName(notice.line);
                            // The message is built now for display. The lambda rebuilds it later,
                            // so it follows the name the line has at that moment.
                            UnconfirmedNotice unconfirmed = new UnconfirmedNotice(target.Key, o.OrderId, notice.number, ActionConfirm.UnconfirmedMessage(owner.Strings, target, notice.number, text), retry, () => notice.Message());
                            owner.AddNotice(unconfirmed);
                            break;
                        }
                }

                // onOutcome is called for every outcome, including ones the switch does not
                // handle.
                onOutcome?.Invoke(canonOutcome);
            }
            finally
            {
                using (owner._lock.EnterScope())
                {
                    // The entry is removed only if it still holds this cts, so a newer job started
                    // under the same key keeps its slot.
                    if (owner._confirmJobs.TryGetValue(target.Key, out var value) && value == cts)
                    {
                        owner._confirmJobs.Remove(target.Key);
                    }
                }
            }
        }
    }

    private sealed class VerdictClosure
    {
        public CancellationToken ct;

        public OrderFile lastFresh;

        public ConfirmClosure confirm;

        public VerdictClosure()
        {
        }

        internal async Task<CanonVerdict?> FetchVerdictAsync()
        {
            OrderFile orderFile = await confirm.owner._orders.FetchOrderDetailsAsync(confirm.owner.OrderFolder(confirm.o.LocationId), confirm.o.OrderId, ct);
            // lastFresh is stored before the verdict is worked out, so after the wait it holds the
            // newest snapshot fetched.
            lastFresh = orderFile;
            return ActionConfirm.Verdict(confirm.target, orderFile);
        }
    }

    private sealed class NoticeClosure
    {
        public ConfirmTarget.ItemStatus t;

        public int number;

        public OrderItem line;

        public VerdictClosure verdict;

        public NoticeClosure()
        {
        }

        internal bool IsLine(OrderItem i)
        {
            return i.LineId == t.LineId;
        }

        internal string Message()
        {
            OrdersText strings = verdict.confirm.owner.Strings;
            ConfirmTarget target = verdict.confirm.target;
            int number = this.number;
            OrderItem val = line;
            // Prefers the line's current shown name and falls back to itemName when there is no
            // line or the name lookup gives null.
            return ActionConfirm.UnconfirmedMessage(strings, target, number, (((val != null) ? verdict.confirm.owner.ShownItemName(val) : null) ?? verdict.confirm.itemName));
        }
    }

    /// <summary>
    /// The order id checks use ordinal equality on OrderId.
    /// </summary>
    private sealed class StatusClosure
    {
        public string orderId;

        public string status;

        public StatusClosure()
        {
        }

        internal OrderSummary WithStatus(OrderSummary o)
        {
            if (!(o.OrderId == orderId))
            {
                return o;
            }

            return o with
            {
                Status = status
            };
        }

        internal bool IsOrder(OrderSummary o)
        {
            return o.OrderId == orderId;
        }

        internal bool IsOtherOrder(OrderSummary o)
        {
            return o.OrderId != orderId;
        }

        internal bool MatchesOrder(OrderSummary o)
        {
            return o.OrderId == orderId;
        }

        internal bool IsDifferentOrder(OrderSummary o)
        {
            return o.OrderId != orderId;
        }
    }

    private sealed class AddItemClosure
    {
        public OrderItem item;

        public OrderFile open;

        public OrdersMonitorController owner;

        public AddItemClosure()
        {
        }

        internal bool IsItem(OrderItem i)
        {
            return i.LineId == item.LineId;
        }

        /// <summary>
        /// open must not be null here. The new line is added to a copy of the snapshot, and an
        /// upsert override is recorded so that a refresh which does not yet have the line keeps
        /// showing it until the override expires.
        /// </summary>
        internal DetailUi AppendItem(DetailUi d)
        {
            DetailUi g = d with
            {

            };
            OrderFile updated = open with
            {

            };
            updated.Items = [.. open.Items, item];
            g.Order = updated;
            // The expiry is NowMs plus ItemOverrideTtlMs; for example, with NowMs 1000 and a TTL
            // of 5000 it is 6000.
            g.ItemOverrides = OrdersMonitorController.With(d.ItemOverrides, item.LineId, new ItemUpsertOverride(item, owner.NowMs + OrdersMonitorController.ItemOverrideTtlMs));
            return g;
        }
    }

    private sealed partial class gn
    {
        public OrdersMonitorController owner;

        public long arrivedAt;

        public string orderId;

        public bool retry;

        public WsWaiterCall wsCall;

        public string waiterCallTs;

        public List<WsItem> wsItems;

        public WsMessage msg;

        public Func<OrderSummary, bool> matchOrder;

        public Func<OrdersUi, OrdersUi> clearHighlight;

        public gn()
        {
        }

        internal bool IsOrder(OrderSummary o)
        {
            return o.OrderId == orderId;
        }

        /// <summary>
        /// Removes only this orderId from the highlighted set and leaves the other highlights
        /// unchanged.
        /// </summary>
        internal OrdersUi ClearHighlight(OrdersUi u)
        {
            return u with
            {
                HighlightedOrders = OrdersMonitorController.Minus(u.HighlightedOrders, orderId)
            };
        }
    }

}
