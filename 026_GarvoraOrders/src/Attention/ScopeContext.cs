using Garvora.Auth;

namespace Garvora.Orders.Attention;

/// <summary>Everything <see cref="AttentionScope.Resolve"/> needs about who is looking — a value
/// assembled at the top of whatever is rendering, then passed down, so the scope is never
/// ambient. Pure data.</summary>
public sealed record ScopeContext(
    string?                Role          = null,
    string?                MySub         = null,
    IReadOnlySet<string>?  MyTables      = null,
    IReadOnlySet<string>?  AssignedTables = null,
    bool                   MonitorMode   = false,
    bool                   NotifyAll     = false)
{
    /// <summary>True only when a waiter with a known identity is at the board and monitor mode
    /// is off — the one shape that changes who gets to hear about what.</summary>
    public bool Scoped => Role == "waiter"
                          && !string.IsNullOrWhiteSpace(MySub)
                          && !MonitorMode;
}
