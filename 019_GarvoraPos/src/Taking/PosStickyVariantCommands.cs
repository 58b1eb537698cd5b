using Garvora.Pos.Catalog;

namespace Garvora.Pos.Taking;

/// <summary>
/// Sticky variant as a Pos command: its own rule list.
///
/// Facts: "sticky.screen" / "sticky.armed" / "sticky.n1".."sticky.n3" — sticky
/// allowed on this screen; which flow scope armed the current deck; how many
/// chips are toggled.
/// </summary>
public static class PosStickyVariantCommands
{
    /// <summary>The chips toggled, 0 when the facts name none.</summary>
    private static int Badge(PosCommandContext c) => Enumerable.Range(1, PosStickyVariant.Max).Reverse()
        .FirstOrDefault(n => c.Has(Facts.Count(n)));

    /// <summary>Available while taking an order on a screen that allows sticky,
    /// with the toggled count as its badge.</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new(
            PosStickyVariant.CommandId,
            c => c.Taking && c.Has(Facts.Screen)
                ? new(PosStickyVariant.CommandId, true, Badge(c))
                : null)
    ];

    public static class Facts
    {
        /// <summary>
        /// Without this fact the rule returns null, so the command is hidden even while taking an
        /// order.
        /// </summary>
        public const string Screen = "sticky.screen";
        public const string Armed = "sticky.armed";
        /// <summary>
        /// Badge reads only n from 1 to Max and reports the highest one present, so n1 and n3
        /// together show 3.
        /// </summary>
        public static string Count(int n) => "sticky.n" + n;
    }
}
