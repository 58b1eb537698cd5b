/*
 * Registers the cutting operation kind with the registry under the Owner string, passing a lambda
 * that builds a CuttingScreen from its context.
 */
using Garvora.Tsd.Shell;
using Garvora.Tsd.UI.Common;

namespace Garvora.Tsd.UI.Cutting
{
    [TsdUiModule]
    public static class CuttingScreens
    {
        public const string Owner = "T-NAT-38";

        public static void Register(OperationRegistry registry)
        {
            registry.Register(
                TsdOperationKind.Cutting,
                Owner,
                ctx => new CuttingScreen(ctx));
        }
    }
}
