/*
 * Registers the stocktake operation with the shell's operation registry so that the registry can
 * build a StocktakeScreen from an operation context.
 */
using Garvora.Tsd.UI.Common;
using System;

namespace Garvora.Tsd.UI.Stocktake;

[TsdUiModule(0)]
public static class StocktakeScreens
{
    public const string Owner = "TSD-14";

    public static void Register(Garvora.Tsd.Shell.OperationRegistry registry)
    {
        // The factory creates a new StocktakeScreen on each invocation, passing the supplied
        // context through unchanged.
        registry.Register(TsdOperationKind.Stocktake, Owner,
            new Func<Garvora.Tsd.Shell.TsdOperationContext, object>(ctx => new StocktakeScreen(ctx)));
    }
}
