/*
 * Decides whether the quick-menu save and edit commands appear and are enabled, using the facts
 * and rights in a PosCommandContext.
 */
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>快捷菜单显隐声明。</summary>
public static class PosQuickMenuCommands
{
    public static class Facts
    {
        public const string Screen = "quickMenu.screen";
        public const string Shown = "quickMenu.shown";
        public const string Target = "quickMenu.target";
        public const string Weight = "quickMenu.weight";
    }

    public enum Why
    {
        None,
        NoRight,
        NoLine,
        Weight
    }

    /// <summary>
    /// The checks run in order, so a missing right hides the other reasons. Only None enables
    /// saving: for example, right, location, Target and Weight together give Weight.
    /// </summary>
    public static Why WhySave(PosCommandContext c) =>
        !(c.CanHallAdmin && c.HasLocation) ? Why.NoRight :
        !c.Has(Facts.Target) ? Why.NoLine :
        !c.Has(Facts.Weight) ? Why.None : Why.Weight;

    /// <summary>
    /// Each rule yields null, which leaves its command out, unless Taking, Screen and Shown all
    /// hold.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new("quickTileSave", c =>
            c.Taking && c.Has(Facts.Screen) && c.Has(Facts.Shown) ? new PosCommandState("quickTileSave", WhySave(c) == Why.None) : null),
        new("quickMenuEdit", c =>
            c.Taking && c.Has(Facts.Screen) && c.Has(Facts.Shown)
                ? new PosCommandState("quickMenuEdit", c.CanHallAdmin && c.HasLocation)
                : null)
    ];
}
