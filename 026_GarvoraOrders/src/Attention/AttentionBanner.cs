namespace Garvora.Orders.Attention;

/// <summary>One line of the collapsible attention ribbon: walk-intent for a table.</summary>
public sealed record AttentionBanner(
    AttentionKind Kind,
    string OrderId,   // most urgent order behind it
    string TableKey,  // coalescing key — table, else the order id
    string Text,      // " · "-joined facts, oldest first
    long LastAtMs);
