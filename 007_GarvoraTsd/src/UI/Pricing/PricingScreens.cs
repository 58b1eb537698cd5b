using Garvora.Tsd.Pricing;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.Tsd.UI.Print;

namespace Garvora.Tsd.UI.Pricing;

/// <summary>
/// Pricing & markdown operations wiring (TSD-36). Provides both the operation
/// registration and the printer factory.
/// </summary>
[TsdUiModule(0)]
public static class PricingScreens
{
    /// <summary>Register the pricing & markdown operations.</summary>
    public static void Register(Garvora.Tsd.Shell.OperationRegistry registry)
    {
        // Item price and markdown share one screen type; each registration builds a fresh
        // PricingScreen from the operation context, so nothing is shared between runs.
        registry.Register(
            Garvora.Tsd.Shell.TsdOperationKind.ItemPrice,
            "TSD-36",
            ctx => new PricingScreen(ctx));

        // Same "TSD-36" tag and factory as item price; only the operation kind differs.
        registry.Register(
            Garvora.Tsd.Shell.TsdOperationKind.Markdown,
            "TSD-36",
            ctx => new PricingScreen(ctx));
    }

    /// <summary>
    /// Pricing print sink for a running operation — a <see cref="RuntimePricingPrinter"/>
    /// over the kit print layer, with lookup unit labels.
    /// </summary>
    public static IPricingPrinter Printer(Garvora.Tsd.Shell.TsdOperationContext ctx)
        => new RuntimePricingPrinter(TsdPrint.For(ctx.Runtime), LookupUi.UnitLabel);
}
