/*
 * Registers the purchase-order operation kind with the shell registry under the Owner string,
 * supplying a factory that builds a PurchaseScreen from the given context.
 */
using Garvora.Tsd;

namespace Garvora.Tsd.UI.Purchase;

[Garvora.Tsd.UI.Common.TsdUiModule(0)]
public static class PurchaseScreens
{
    public const string Owner = "GAP-S13-13";

    public static void Register(Garvora.Tsd.Shell.OperationRegistry registry)
    {
        registry.Register(
            TsdOperationKind.PurchaseOrder,
            Owner,
            ctx => new PurchaseScreen(ctx));
    }
}
