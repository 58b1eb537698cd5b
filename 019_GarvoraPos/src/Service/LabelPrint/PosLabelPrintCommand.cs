using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// Print the product's price tag from a SKU the register shows — stock unchanged. A <b>peer of
/// the product-info lookup</b>, not a child of it: a cashier can hold the lookup without the
/// print, and the print's only requirement is the product the lookup already shows. The command
/// hangs where that data lives — on <i>The Ticket</i> — because the one thing it prints is the
/// item on that screen.
/// </summary>
public static class PosLabelPrintCommand
{
    public const string Id = "labelPrint";

    /// <summary>ON-ness-merged print: the one print path, so it carries no health fact of its own.</summary>
    public static class Facts
    {
        public const string On = "labelPrint.on";
    }

    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new(Id, c =>
        {
            // Without the on fact or hall-admin rights the rule gives no state, so the command is
            // not offered at all; otherwise it is offered, and enabled only while the ticket has
            // lines.
            if (!c.Has(Facts.On) || !c.CanHallAdmin) return null;
            return new PosCommandState(Id, c.HasLines);
        }),
    ];
}
