using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.Arrange;

/// <summary>
/// The tile-arrangement command: offered while taking orders with the arrangement screen
/// open, enabled when armed or for a hall admin when there are tiles.
/// </summary>
public static class PosArrangeCommands
{
    public static class Facts
    {
        public const string Tiles = "arrange.tiles";
        public const string Armed = "arrange.armed";
        public const string Screen = "arrange.screen";
    }

    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new("arrange", ctx => ctx.Taking && ctx.Has(Facts.Screen)
            ? new PosCommandState("arrange",
                ctx.Has(Facts.Armed) || ctx.CanHallAdmin && ctx.Has(Facts.Tiles))
            : null),
    ];
}
