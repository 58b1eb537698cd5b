using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Tsd.Batches;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.UI.Controls;

namespace Garvora.Tsd.UI.Batches;

/// <summary>The batches packet's panels - the expiry overview - over its core.</summary>
[TsdUiModule]
public static class BatchesScreens
{
    public const string Owner = "TSD-37";

    /// <summary>
    /// Registers the expiry overview under the key "expiry"; every open of that panel builds a
    /// fresh screen over the given context.
    /// </summary>
    public static void Register(OperationRegistry registry)
        => registry.RegisterPanel("expiry", Owner, ctx => new ExpiryScreen(ctx));

    /// <summary>The FEFO panel's caption for its current answer - the discipline spoken aloud.</summary>
    public static string HintText(FefoHint h)
    {
        // A lot without a code still gets a caption, using the shared no-lot-number wording.
        var lot = h.Lot ?? BatchesStrings.NoLotNumber;
        var date = ShortDate(h.LastDay);
        // Any kind not listed here, including ones added later, falls through to the strict
        // expired wording.
        return h.Kind switch
        {
            FefoHintKind.FefoNext => BatchesStrings.FefoNext(lot, date),
            FefoHintKind.WriteoffNext => BatchesStrings.WriteoffNext(lot, date),
            FefoHintKind.FefoEarlier => BatchesStrings.FefoEarlier(lot, date),
            FefoHintKind.FefoStrict => BatchesStrings.FefoStrict(lot, date),
            FefoHintKind.ExpiredShip => BatchesStrings.ExpiredShip,
            _ => BatchesStrings.ExpiredShipStrict,
        };
    }

    /// <summary>An ISO date in the device's own short form - the one the operator set in Windows.</summary>
    public static string ShortDate(string iso)
        => LotDates.ParseDate(iso) is { } d
            ? d.ToString("d", System.Globalization.CultureInfo.CurrentCulture)
            : iso ?? "";
}
