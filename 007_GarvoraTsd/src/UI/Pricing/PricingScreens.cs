using Garvora.Tsd.Pricing;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.Tsd.UI.Print;

namespace Garvora.Tsd.UI.Pricing;

/// <summary>
/// Repricing & label audit operations wiring (TSD-36). Provides both the operation
/// registration and the printer factory.
/// </summary>
[TsdUiModule(0)]
public static class PricingScreens
{
    /// <summary>Register the repricing & label audit operations.</summary>
    public static void Register(Garvora.Tsd.Shell.OperationRegistry registry)
    {
        // Repricing and label audit share one screen type; each registration builds a fresh
        // PricingScreen from the operation context, so nothing is shared between runs.
        registry.Register(
            Garvora.Tsd.TsdOperationKind.Repricing,
            "TSD-36",
            ctx => new PricingScreen(ctx));

        // Same "TSD-36" tag and factory as repricing; only the operation kind differs.
        registry.Register(
            Garvora.Tsd.TsdOperationKind.LabelAudit,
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
