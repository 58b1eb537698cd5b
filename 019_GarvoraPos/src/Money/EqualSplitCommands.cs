/*
 * Defines one rule: while taking an order at checkout with the ready fact set, it yields an
 * "equalSplit" command, enabled when the ticket isn't busy and either money is due on an order or
 * the bill can auto-save; otherwise null.
 */
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money;

/// <summary>
/// 等分命令的 Rules 片段。
/// </summary>
public static class EqualSplitCommands
{
    /// <summary>原始事实键：等分份详情已备好。</summary>
    public static class Facts
    {
        /// <summary>
        /// Without this fact the rule returns null, so no command appears.
        /// </summary>
        public const string Ready = "equal.ready";
    }

    /// <summary>Rules：每笔等分命令。</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new PosCommandRule("equalSplit", c => c.Taking && c.Checkout && c.Has(Facts.Ready)
            ? new("equalSplit", !c.TicketBusy && (c.HasOrder && c.Has("money.due")
                  || PosBillAutoSave.CanSave(c)), 0) : null),
    ];
}
