using System;
using System.Threading;
using Garvora.Core;

namespace Garvora.Business.Notify;

/// <summary>
/// Carries a layered business push notification's target across the one
/// boundary Avalonia gives the app on a tap: the mobile device's OS hands the
/// remote-message payload to the device's platform-specific push receiver,
/// which has no Avalonia dependency, and the running Garvora.Mobile is brought
/// forward separately afterwards.
///
/// The receiver writes a target id here; the Reservations / Orders page reads
/// and clears it on its next load. Single slot, last notification wins — each
/// is for one distinct, identified thing, not a queue of many (FR-C-302).
/// </summary>
public sealed class PushDeepLink
{
    /// <summary>
    /// A single process-wide instance, so the push receiver and the pages share the same slots
    /// without a reference being passed between them.
    /// </summary>
    public static PushDeepLink Shared { get; } = new();

    /// <summary>
    /// Raised after a new target is set, so an open page can pick it up at once.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// The receiver can write from a different thread than the page that reads, so every read and
    /// write goes through this lock.
    /// </summary>
    private readonly Lock _lock = new();
    private string? _reservationId;
    private string? _orderId;

    public string? ReservationId { get { using (_lock.EnterScope()) return _reservationId; } }

    public string? OrderId { get { using (_lock.EnterScope()) return _orderId; } }

    public void SetReservation(string id)
    {
        // A blank id is ignored and raises no Changed event, so a target that is already waiting
        // is left in place.
        if (string.IsNullOrWhiteSpace(id)) return;
        using (_lock.EnterScope()) _reservationId = id;
        // Raised outside the lock, so a handler that calls ConsumeReservation on the same thread
        // does not re-enter the lock.
        Changed?.Invoke();
    }

    public string? ConsumeReservation()
    {
        using (_lock.EnterScope())
        {
            // Reading and clearing under one lock means only one caller gets the id; any later
            // caller gets null until the next Set.
            var id = _reservationId;
            _reservationId = null;
            return id;
        }
    }

    public void SetOrder(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        using (_lock.EnterScope()) _orderId = id;
        // Changed has no argument, so handlers must check both slots, because the event fires for
        // either kind.
        Changed?.Invoke();
    }

    public string? ConsumeOrder()
    {
        using (_lock.EnterScope())
        {
            var id = _orderId;
            _orderId = null;
            return id;
        }
    }
}
