namespace Garvora.Orders.Attention;

/// <summary>The attention ribbon's grouping rule, pure: same-table items inside the window
/// merge into one line; otherwise the slot recycles. Higher rank wins the slot's colour;
/// earlier events read first.</summary>
public static class BannerCoalescer
{
    /// <summary>A sibling arriving inside this window fuses into the live line instead of
    /// taking the slot.</summary>
    public const long WindowMs = 2500;

    /// <summary>How long the ribbon holds a line — long enough to read and walk to the board.</summary>
    public const long ShowMs = 5000;

    /// <summary>
    /// Facts are split back out of Text on this separator, so a fact containing " · " itself is
    /// split into pieces when fused.
    /// </summary>
    private const string Sep = " · ";

    /// <summary>
    /// Lower is more urgent; ItemReady and OrderReady tie, and unknown kinds rank last.
    /// </summary>
    private static int Rank(AttentionKind k) => k switch
    {
        AttentionKind.WaiterCall => 0,
        AttentionKind.NewOrder   => 1,
        AttentionKind.ItemReady or AttentionKind.OrderReady => 2,
        _ => 3,
    };

    /// <summary>The banner after an event. Same table key inside the window fuses (distinct
    /// facts concatenate oldest-first; the higher-ranked kind and its order id win the slot);
    /// anything else is a fresh slot — tableless orders use the order id as the key, so they
    /// never fuse with other orders.</summary>
    public static (AttentionBanner Show, bool New) Next(
        AttentionBanner? current, AttentionKind kind, string orderId, string tableKey, string text,
        long nowMs, long windowMs = WindowMs)
    {
        // A clock step backwards (negative dt) never fuses; e.g. LastAtMs 1000, now 3400 is 2400
        // ms and fuses, now 3600 does not. Each fuse moves LastAtMs, so a steady trickle keeps one
        // line alive.
        if (current is not null && current.TableKey == tableKey
            && nowMs - current.LastAtMs is >= 0 and var dt && dt <= windowMs)
        {
            // Duplicate facts are dropped, so a repeated event only refreshes LastAtMs.
            var facts = current.Text.Split(Sep).ToList();
            foreach (var f in text.Split(Sep))
                if (!facts.Contains(f)) facts.Add(f);
            // On a tie the current kind and order id keep the slot.
            var merged = Rank(kind) < Rank(current.Kind) ? kind : current.Kind;
            return (current with
            {
                Kind     = merged,
                OrderId  = merged == kind ? orderId : current.OrderId,
                Text     = string.Join(Sep, facts),
                LastAtMs = nowMs,
            }, false);
        }
        // True tells the caller a new slot started rather than an update of the shown line.
        return (new AttentionBanner(kind, orderId, tableKey, text, nowMs), true);
    }
}
