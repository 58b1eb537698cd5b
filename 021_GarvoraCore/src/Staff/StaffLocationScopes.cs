namespace Garvora.Core.Staff;

/// <summary>
/// How a location screen ended up empty — so it can say why.
/// </summary>
public enum StaffLocationsEmpty
{
    /// <summary>Not empty because of the person's access.</summary>
    None,
    /// <summary>This person is restricted to a set of locations and sees none of them.</summary>
    NotAssigned,
    /// <summary>The person's access could not be determined.</summary>
    Unavailable,
}

/// <summary>A source of the session's location view.</summary>
public interface IStaffLocationScope
{
    /// <summary>The session's locations, asked of the backend when needed.</summary>
    Task<StaffLocationAccess> ResolveAsync(CancellationToken ct = default);
    /// <summary>What a screen uses for its first paint — no network request.</summary>
    Task<StaffLocationAccess> PeekAsync(CancellationToken ct = default);
    /// <summary>The access as last determined, for a screen rendering it synchronously.</summary>
    StaffLocationAccess? Last { get; }
    /// <summary>Whether the last determination failed.</summary>
    bool LastFailed { get; }
}

/// <summary>
/// Raised when the backend cannot say which locations the session may see.
/// </summary>
/// <param name="message">The exception message.</param>
/// <param name="inner">Optional inner exception, preserved for network diagnostics.</param>
public sealed class StaffScopeUnavailableException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>Helpers over <see cref="IStaffLocationScope"/>.</summary>
public static class StaffLocationScopes
{
    /// <summary>
    /// Why a location screen showing <paramref name="count"/> entries is empty.
    /// </summary>
    public static StaffLocationsEmpty EmptyReason(this IStaffLocationScope? scope, int count)
    {
        // A non-empty screen, or one with no scope at all, has nothing to explain.
        if (count > 0 || scope == null) return StaffLocationsEmpty.None;
        // Restricted staff with an empty screen see NotAssigned even when the restricted list is
        // non-empty but none of its locations appear in the screen's items.
        StaffLocationAccess? last = scope.Last;
        // Owners and unrestricted staff fall through, since their emptiness is not caused by
        // access.
        if (last is { IsStaff: true, Restricted: true })
            return StaffLocationsEmpty.NotAssigned;
        // A failed determination with no known access means the answer is missing, not empty.
        return !scope.LastFailed || scope.Last is not null
            ? StaffLocationsEmpty.None
            : StaffLocationsEmpty.Unavailable;
    }

    /// <summary>
    /// A scope that always answers <paramref name="access"/> and never asks the network.
    /// </summary>
    public static IStaffLocationScope Fixed(StaffLocationAccess access) => new FixedScope(access);

    /// <summary>
    /// Never fails and never changes, so EmptyReason over it can only return None or NotAssigned.
    /// </summary>
    private sealed class FixedScope(StaffLocationAccess access) : IStaffLocationScope
    {
        public Task<StaffLocationAccess> ResolveAsync(CancellationToken ct = default) => Task.FromResult(access);
        public Task<StaffLocationAccess> PeekAsync(CancellationToken ct = default) => Task.FromResult(access);
        public StaffLocationAccess? Last => access;
        public bool LastFailed => false;
    }
}
