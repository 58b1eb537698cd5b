using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.StockTools;

/// <summary>
/// The on/off (wire <c>stockTools.on</c>) that puts the stock button on the counter. Without it the button is gone.
/// The one pattern a switch takes: a fact, a rule, a tile the action asks for.
/// </summary>
public static class PosStockToolsCommand
{
    public const string Id = "stockTools";

    /// <summary>
    /// The whole of it is the fact plus the right to open the admin: the button is shown only when both hold.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = new PosCommandRule[]
    {
        new(Id, c => c.Has(Facts.On) && c.CanHallAdmin
            ? new PosCommandState(Id, true)
            : null),
    };

    public static class Facts
    {
        /// <summary>
        /// The rule checks this exact string with Has, so renaming it hides the button until the
        /// fact arrives under the new name.
        /// </summary>
        public const string On = "stockTools.on";
    }
}
