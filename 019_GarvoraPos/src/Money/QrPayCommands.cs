using System.Collections.Generic;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money;

/// <summary>The QR panel's command rule: available while taking a checkout with a connected
/// provider and a bill that is due or can be saved.</summary>
public static class QrPayCommands
{
    /// <summary>
    /// Outside a checkout being taken, the rule yields null instead of a disabled state.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new("qrPay", c => c.Taking && c.Checkout
            ? new PosCommandState("qrPay",
                // Needs a connected provider, plus either a booked bill that is due
                // or a bill that can be saved.
                c.Has(Facts.Providers) && c.Online && !c.TicketBusy
                && ((c.HasOrder && c.Has(Facts.Due))
                    || Catalog.PosBillAutoSave.CanSave(c)))
            : null),
    ];

    /// <summary>
    /// Fact names are checked with c.Has, so each string must stay equal to the name the fact is
    /// recorded under.
    /// </summary>
    public static class Facts
    {
        public const string Providers = "qr.providers";
        public const string Due = "money.due";
    }
}
