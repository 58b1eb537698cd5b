using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Delivery.Models;

namespace Garvora.Delivery.Tracking;

/// <summary>
/// The single write authority for an order's track.
/// Serialises every write per (domain, order), strictly ordered; final-wins: once a delivered point is
/// durable nothing later ever overwrites it; admission (requested by the caller) stops late write-backs.
/// </summary>
public sealed class TrackWriteCoordinator
{
    private readonly Func<string, string, TrackPoint, CancellationToken, Task> _transport;
    private const string NullComponent = "\u0000";

    public TrackWriteCoordinator(
        Func<string, string, TrackPoint, CancellationToken, Task> transport,
        TrackWriteRegion? region = null)
    {
        _transport = transport;
        Region = region ?? TrackWriteRegion.Shared;
    }

    /// <summary>
    /// The synchronization region - locks + finals. Injectable so several coordinators can share the
    /// same per-order locks and final-wins flags.
    /// </summary>
    public TrackWriteRegion Region { get; }

    /// <summary>Write a track point, serialised per order, cancellation-aware.</summary>
    public async Task PublishAsync(
        TrackTarget target,
        TrackPoint point,
        Func<TrackTarget, bool> isCurrent,
        CancellationToken ct = default)
    {
        var key = KeyOf(target);
        // Locks are never removed from the region, so one semaphore per distinct key persists for
        // the region's lifetime.
        var gate = Region.Locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A delivered point already made durable for this same courier and take time blocks
            // every later write; a new take (different sub or takenAt) has a different generation
            // and writes again.
            if (Region.Finals.TryGetValue(key, out var finalGen) && finalGen == GenerationOf(target))
            {
                return;
            }

            // Checked under the lock, so a target that stopped being current while waiting for the
            // gate writes nothing.
            if (!isCurrent(target))
            {
                return;
            }

            try
            {
                await _transport(target.Domain, target.OrderId, point, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // network / sync failure is swallowed.
            }
        }
        finally
        {
            // Released in finally so a throwing transport or predicate never leaves the order's
            // gate held, which would block every later write for that key.
            gate.Release();
        }
    }

    /// <summary>
    /// Push the FINAL DELIVERED point serialised under the same lock as intermediate writes, then set the
    /// final-wins flag, so no intermediate write races or overwrites it. Returns true only on a successful
    /// push while admitted; one that loses admission or fails returns false WITHOUT setting the flag.
    /// </summary>
    public async Task<bool> FinishAsync(
        TrackTarget target,
        TrackPoint point,
        Func<TrackTarget, bool> mayFinish,
        CancellationToken ct = default)
    {
        var key = KeyOf(target);
        var gate = Region.Locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Admission is checked after taking the lock, so a finish that waited behind an
            // intermediate write sees the state as it is now.
            if (!mayFinish(target))
            {
                return false;
            }

            try
            {
                // The status is forced to "delivered" whatever the caller's point carries.
                await _transport(target.Domain, target.OrderId, point with { Status = "delivered" }, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }

            // Set only after a successful push; a failed push leaves the flag unset so
            // intermediate writes and a retried finish still go through.
            Region.Finals[key] = GenerationOf(target);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    // Both the domain and the order id are upper-cased (invariant) before keying, in both region dictionaries.
    private static (string Domain, string OrderId) KeyOf(TrackTarget target) =>
        (target.Domain.ToUpperInvariant(), target.OrderId.ToUpperInvariant());

    /// <summary>
    /// A null component maps to a lone NUL, so a null courier and a null take time still give a
    /// stable, comparable generation.
    /// </summary>
    private static string GenerationOf(TrackTarget target) =>
        (target.CourierSub ?? NullComponent) + "\u0000" + (target.TakenAt ?? NullComponent);
}
