using System;

namespace Garvora.Core.Resources;

/// <summary>Raised when the published budget revision changes (Automation Protocol
/// Section 22/27 listeners re-derive from <see cref="ResourceProfile.Current"/>).</summary>
public sealed class ResourceProfileChangedEventArgs : EventArgs
{
    public ResourceProfileChangedEventArgs(ResourceBudget previous, ResourceBudget current)
    {
        Previous = previous;
        Current = current;
    }

    public ResourceBudget Previous { get; }

    public ResourceBudget Current { get; }
}

/// <summary>
/// The garvora-core-owned resource profile (evredor Automation Protocol Section 30.18
/// "Pre-run code"): the ONE actor that publishes a budget snapshot per completed sample
/// (~60 s) via <see cref="Publish"/> and once before flows start, and every feature /
/// engine / library listener re-derives from <see cref="Current"/> — never re-resolves
/// its own budget (evredor-pos RFC XC0016 mandate lifted to the shared layer).
///
/// Only the Publish-time snapshot is serialized as <c>resource.budget-published</c> —
/// never raw resource-level or per-sample snapshots (Section 22).
/// </summary>
public sealed class ResourceProfile : IResourceProfile, IDisposable
{
    private readonly object _gate = new();

    private ResourcePolicyState _state;

    private bool _disposed;

    public ResourceProfile(DeviceResourceSnapshot initial)
    {
        // The first evaluation has no prior state to compare against.
        _state = ResourcePolicy.Evaluate(initial);
    }

    /// <summary>Last published budget. Listeners re-derive from this.</summary>
    public ResourceBudget Current
    {
        get
        {
            // Readers take the gate so they never see a half-swapped state.
            lock (_gate) return _state.Budget;
        }
    }

    /// <summary>Last published state (budget + equality fingerprint).</summary>
    public ResourcePolicyState State
    {
        get
        {
            lock (_gate) return _state;
        }
    }

    /// <summary>Raised only when the budget revision changes.</summary>
    public event EventHandler<ResourceProfileChangedEventArgs> Changed;

    /// <summary>
    /// Evaluate a fresh snapshot through the evredor Section 30.18 table, publish
    /// the budget atomically, and raise <see cref="Changed"/> when the revision changes.
    /// Returns the (possibly unchanged) published budget.
    /// </summary>
    public ResourceBudget Publish(DeviceResourceSnapshot snapshot)
    {
        ResourceBudget previous, current;
        lock (_gate)
        {
            // After disposal the last budget is returned unchanged, and no evaluation or event
            // happens.
            if (_disposed) return _state.Budget;

            previous = _state.Budget;
            // The prior state is passed in so the evaluation can compare the new sample against
            // it.
            _state = ResourcePolicy.Evaluate(snapshot, _state);
            current = _state.Budget;
        }

        // The event is raised outside the gate, so listener code never runs while the gate is
        // held. Equal revisions raise nothing.
        if (current.Revision != previous.Revision)
        {
            Changed?.Invoke(this, new ResourceProfileChangedEventArgs(previous, current));
        }

        return current;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }

        Changed = null;
    }
}
