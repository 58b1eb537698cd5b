/*
 * Computes quick-menu tab layouts in memory. Each method first passes the tabs through
 * PosQuickTileSave.Tabs, and Toggle and Remove build a new outer list instead of changing the
 * input.
 */
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>用户布局持久化前的无 IO 成员计算。</summary>
public static class PosQuickMenuTabs
{
    public const string CommandId = "quickMenuEdit";

    /// <summary>当前 tab 若有 itemId 则 Remove，否则 Append；tab 越界、tab 满（24）或 itemId 空则返回 null。</summary>
    public static IReadOnlyList<IReadOnlyList<string>>? Toggle(IReadOnlyList<IReadOnlyList<string>> tabs, int tab, string itemId)
    {
        IReadOnlyList<IReadOnlyList<string>> norm = PosQuickTileSave.Tabs(tabs);
        if (tab < 0 || tab >= norm.Count || string.IsNullOrEmpty(itemId)) return null;
        IReadOnlyList<string> cur = norm[tab];
        IReadOnlyList<string> next;
        // Removal drops every copy of itemId and is allowed even when the tab already holds 24
        // items.
        if (cur.Contains(itemId)) next = cur.Where(id => id != itemId).ToList();
        else
        {
            // The 24-item cap limits only appends; a full tab returns null, the same as a bad
            // index.
            if (cur.Count >= 24) return null;
            next = [.. cur, itemId];
        }

        return norm.Select((x, i) => i == tab ? next : x).ToList();
    }

    /// <summary>按引用从正规化后的当前 tab 删除。</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Remove(IReadOnlyList<IReadOnlyList<string>> tabs, int tab, string reference)
    {
        IReadOnlyList<IReadOnlyList<string>> norm = PosQuickTileSave.Tabs(tabs);
        // Unlike Toggle, an out-of-range tab is not rejected: no index matches, so the tabs come
        // back unchanged.
        return norm.Select((x, i) => i == tab ? x.Where(r => r != reference).ToList() : x).ToList();
    }

    /// <summary>仅表达该格是否已满（24）。</summary>
    public static bool Full(IReadOnlyList<IReadOnlyList<string>> tabs, int tab)
    {
        IReadOnlyList<IReadOnlyList<string>> norm = PosQuickTileSave.Tabs(tabs);
        return tab >= 0 && tab < norm.Count && norm[tab].Count >= 24;
    }
}
