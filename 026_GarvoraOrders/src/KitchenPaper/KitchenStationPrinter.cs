namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// One station's paper-print config: which devices print for it, whether the POS prints for it,
/// the ticket width/codepage, and an optional redirect to another device.
/// </summary>
public sealed record KitchenStationPrinter
{
    /// <summary>The station the config row belongs to.</summary>
    public required string StationId { get; init; }

    /// <summary>The location the station belongs to.</summary>
    public string LocationId { get; init; } = "";

    /// <summary>The device that drives the station's ticket printer.</summary>
    public string DeviceId { get; init; } = "";

    /// <summary>The backup device for the ticket printer.</summary>
    public string BackupDeviceId { get; init; } = "";

    /// <summary>The device that drives the station's label printer.</summary>
    public string LabelDeviceId { get; init; } = "";

    /// <summary>Who sends this station's paper prints; "pos" hands them to the POS.</summary>
    public string Source { get; init; } = "off";

    /// <summary>Ticket width in characters.</summary>
    public int Width { get; init; } = 42;

    /// <summary>Ticket codepage.</summary>
    public string Codepage { get; init; } = "auto";

    /// <summary>
    /// False unless set at init. Like every property here, it takes part in record value equality.
    /// </summary>
    public bool ItemLabels { get; init; }

    public bool OtherStations { get; init; }

    /// <summary>
    /// Device a temporary redirect points this station at; empty by default. RedirectUntil,
    /// RedirectName, RedirectAt and RedirectBy describe the same redirect.
    /// </summary>
    public string RedirectDeviceId { get; init; } = "";

    /// <summary>When the redirect lapses.</summary>
    public string RedirectUntil { get; init; } = "";

    /// <summary>The name of the device the redirect points at.</summary>
    public string RedirectName { get; init; } = "";

    /// <summary>
    /// Stored as a plain string like RedirectUntil, so no time format is checked here; empty by
    /// default.
    /// </summary>
    public string RedirectAt { get; init; } = "";

    /// <summary>
    /// Empty by default; nothing here requires it alongside RedirectAt.
    /// </summary>
    public string RedirectBy { get; init; } = "";

    /// <summary>True when the POS is the authority that sends this station's paper prints.</summary>
    public bool PosPrints => Source == "pos";
}
