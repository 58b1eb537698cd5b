/*
 * Decides what a shared terminal does once an order is saved: whether it goes to the hall view,
 * locked or not, whether it keeps the order and asks about printing, and which lock notice it
 * shows.
 */
namespace Garvora.Pos.Taking;

// 端末の堂内ロック：一時保存後の動作と、保存前の印刷確認。

// 保存前に印刷するかを決める。
public sealed record PosSharedSavePlan(bool KeepOrder, bool Ask);

public static class PosSharedSave
{
    /// <summary>
    /// The screen leaves only after a successful save in table mode when hall is the after-save
    /// target.
    /// </summary>
    public static PosAfterSave After(Garvora.Pos.Catalog.PosSharedTerminal cfg, bool tableMode, bool saved)
        => (saved && tableMode && cfg.AfterSave == Garvora.Pos.Catalog.PosSharedAfterSave.Hall)
            ? (cfg.LockAfterSave ? PosAfterSave.HallLock : PosAfterSave.Hall)
            : PosAfterSave.Stay;

    public static PosSharedSavePlan PlanOf(Garvora.Pos.Catalog.PosSharedTerminal cfg, bool tableMode)
    {
        if (!cfg.On) return new PosSharedSavePlan(false, false);
        bool ask = cfg.PrintOnSave == "ask";
        // The order is kept in table mode when printing is asked or the screen stays put.
        bool keep = tableMode && (ask || After(cfg, tableMode, true) == PosAfterSave.Stay);
        return new PosSharedSavePlan(keep, ask);
    }

    // ロック時の案内文。
    public static string LockNote(PosSharedTerminalTexts t, string tableName, string orderRef)
        => string.IsNullOrWhiteSpace(tableName)
            ? t.LockOrderSaved.Replace("{n}", orderRef)
            : t.LockTableSaved.Replace("{table}", tableName);
}
