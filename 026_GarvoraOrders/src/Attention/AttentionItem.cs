using Garvora.Core.Models;

namespace Garvora.Orders.Attention;

/// <summary>One entry in the attention center: a thing that needs the waiter's eye right now.
/// Presentation-ready — the host resolves table labels and names while observing state, so the
/// drawer and the ribbon never re-derive it. Pure data (Garvora rule #2): no WPF, no state.</summary>
public sealed record AttentionItem(
    AttentionKind Kind,
    string OrderId,
    int OrderNumber,
    string TableLabel,
    string? Reason    = null,
    long?   SinceMs   = null,
    int     ReadyCount = 0);
