namespace Garvora.Pos.Bridge;

/// <summary>The inputs the decision reads. Built by the caller so this stays
/// a pure, unit-testable function.</summary>
public sealed record BridgeNeedInput(
    BridgeNeedTrigger Trigger,
    bool LocalBridge,                          // your device is already running it
    bool LanPaired,                            // already bridged this session
    string LocationId,                         // current location, for scoping
    string? Country,                           // account country (empty until sync)
    IReadOnlyList<BridgeAccountEntry>? AccountBridges,
    string? MachineName,                       // this computer's name
    bool Snoozed,                              // setup offer dismissed
    bool ShownThisRun);                        // already surfaced once this run

/// <summary>
/// WHEN to surface Setup — the pure guard logic, extracted so it can be
/// unit-tested. The Settings trigger always offers. Otherwise a local bridge,
/// a snooze, a card already shown this run or a LAN-paired box suppress it.
/// Beyond that:
///  • Fiscal / Print: an ONLINE bridge serving this site that ISN'T this
///    machine → offer nothing; otherwise offer the card for the trigger.
///  • a registered computer named like THIS one → the repair card.
///  • a serving bridge exists → stay quiet.
///  • no bridge (or roster not loaded) → offer only where the country needs
///    fiscal devices.
/// </summary>
public static class BridgeNeed
{
    /// <summary>Countries whose fiscal rules need devices.</summary>
    public static readonly IReadOnlySet<string> FiscalDeviceCountries =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GE","RU","BY","TR","PL","AM","AZ","UZ","KG","MD","RS","ME","MK","BA","IT","GR","HU","RO","BG","SK"
        };

    /// <summary>True when the site's country is fiscal-with-devices (TRIMMED,
    /// OrdinalIgnoreCase).</summary>
    public static bool CountryNeedsDevice(string? country)
        => !string.IsNullOrWhiteSpace(country) && FiscalDeviceCountries.Contains(country.Trim());

    /// <summary>The card to offer, or None for "stay quiet".</summary>
    public static BridgeOfferReason Decide(BridgeNeedInput i)
    {
        // A running local bridge silences every trigger but the explicit Settings request.
        if (i.LocalBridge && i.Trigger != BridgeNeedTrigger.Settings) return BridgeOfferReason.None;

        // Explicit request — the Settings gear always offers.
        if (i.Trigger == BridgeNeedTrigger.Settings) return BridgeOfferReason.Explicit;

        // Snooze or a card already shown this run — suppress.
        if (i.Snoozed || i.ShownThisRun) return BridgeOfferReason.None;

        if (i.LanPaired) return BridgeOfferReason.None;   // already bridged (this session)

        // The account's bridges that serve THIS site. Null until the roster
        // is loaded — the caller re-decides when it is.
        var roster = i.AccountBridges?
            .Where(b => b.Serves(i.LocationId))
            .ToList();

        // Fiscal and Print return here, before the name check, so they never yield
        // ThisPcRegistered. Only an online bridge on another machine silences them. An offline
        // one, one matching this PC, or an unloaded roster still gets the card.
        if (i.Trigger is BridgeNeedTrigger.Fiscal or BridgeNeedTrigger.Print)
        {
            // A live bridge that ISN'T this machine already serves this site.
            if (roster is not null && roster.Any(b => b.Online && !IsThisPc(b, i.MachineName)))
                return BridgeOfferReason.None;
            // Inside this branch every trigger other than Print is Fiscal.
            return i.Trigger != BridgeNeedTrigger.Print
                ? BridgeOfferReason.Fiscal
                : BridgeOfferReason.Print;
        }

        // An empty list (loaded, nothing serves this site) falls through to the country check,
        // just like a null roster.
        if (roster is not null)
        {
            // A registered bridge computer named like THIS one → the repair card.
            if (roster.Any(b => IsThisPc(b, i.MachineName)))
                return BridgeOfferReason.ThisPcRegistered;

            // Roster loaded and a serving bridge exists: nothing to offer.
            if (roster.Count > 0) return BridgeOfferReason.None;
        }

        // No bridge (or roster not loaded yet): recommend the bridge only where
        // fiscal devices need it. Other countries → stay quiet.
        return CountryNeedsDevice(i.Country) ? BridgeOfferReason.FiscalCountry : BridgeOfferReason.None;
    }

    /// <summary>
    /// Whether a roster bridge record is THIS computer — by hostname,
    /// case-insensitively, tolerating a domain suffix on either side. No
    /// machine name → no match (can't know).
    /// </summary>
    public static bool IsThisPc(BridgeAccountEntry b, string? machineName)
    {
        // Trims, then keeps the part before the first dot, e.g. " POS-01.shop.lan" → "POS-01".
        static string Short(string s) => s.Trim().Split('.')[0];
        // Blank on either side never matches, so two unnamed records can't count as this PC.
        if (string.IsNullOrWhiteSpace(b.HostName) || string.IsNullOrWhiteSpace(machineName)) return false;
        // Ordinal ignore-case compare, so "pos-01" and "POS-01.corp" match.
        return string.Equals(Short(b.HostName), Short(machineName), StringComparison.OrdinalIgnoreCase);
    }
}
