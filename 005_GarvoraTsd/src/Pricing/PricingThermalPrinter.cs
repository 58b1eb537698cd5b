/*
 * Declares the pricing label printer contract, which has a readiness check and a print call
 * returning an int, and the note kinds the pricing screen shows.
 */
using System.Text.Json.Nodes;
using Garvora.Print;

namespace Garvora.Tsd.Pricing;

public interface IPricingPrinter
{
    bool Ready(TsdSettings settings);
    /// <summary>
    /// Labels are printed in one batch with a currency and the settings, and the call returns an
    /// int.
    /// </summary>
    Task<int> PrintAsync(IReadOnlyList<LaterLabel> labels, string currency, TsdSettings settings);
}

public enum PricingNoteKind
{
    SavedOffline,
    PostFailed,
    NoRight,
    Applied,
    LabelsSent,
    LabelsLater,
    AuditFinished,
    PriceInvalid,
    SeveralProducts,
    NotInCatalog,
    NotProduct,
    Journal,
}
