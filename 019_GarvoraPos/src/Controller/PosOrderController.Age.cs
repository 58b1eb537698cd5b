/*
 * Supplies the age-check pieces of the order controller: per-location settings from a host-set
 * delegate combined with the location's country, localized texts, a token read atomically from the
 * taking session counter, a menu classification cached per category object, and ticket line
 * labels.
 */
using System;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    public System.Func<string, AgeCheckSettings> AgeCheckSettingsOf { get; set; }

    public AgeCheckTexts AgeCheckTexts => AgeCheckTexts.For(T.Locale);

    private long AgeToken => System.Threading.Interlocked.Read(ref _takingSession);

    private AgeCheckSettings AgeSettingsFor(Garvora.Core.Models.LocationInfo loc)
    {
        if (loc == null) return null;
        AgeCheckSettings settings;
        // A throwing delegate is reported and treated as null, so AgeCheckTicket.Settings still
        // receives the country.
        try { settings = AgeCheckSettingsOf?.Invoke(loc.Id); }
        catch (System.Exception ex) { _o.OnError?.Invoke(ex, "age check settings failed"); settings = null; }
        return AgeCheckTicket.Settings(settings, loc.Country);
    }

    // Classified menu, reused until the menu object changes.
    private AgeCheckMenu AgeMenuOf(TakingUi t)
    {
        var cached = _ageMenu;
        // A new Categories object, even with equal content, rebuilds the classification.
        if (cached != null && ReferenceEquals(cached.Categories, t.Categories)) return cached;
        return _ageMenu = new AgeCheckMenu(t.Categories, t.CategoryNodes);
    }

    /// <summary>
    /// Example: quantity 1.5 gives "Name ×1.5"; weighed lines always show the quantity.
    /// </summary>
    private static string AgeLineLabel(TicketLine l) =>
        l.Quantity == 1 && !l.SoldByWeight ? l.Name
        : l.Name + " ×" + l.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
