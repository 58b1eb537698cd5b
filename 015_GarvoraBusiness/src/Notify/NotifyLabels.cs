namespace Garvora.Business.Notify;

/// <summary>
/// Display text the notification senders need — the default LINE staff
/// channels' names/descriptions and the notification messages' labels.
/// Language without hard-coded strings: Garvora.App supplies the active
/// language's strings at its composition roots from
/// <c>Strings._catalog["notify"]</c> (extracted to
/// <c>*.notify.json</c> per language), following the <c>TimeZones.CatalogDisplay</c>
/// injection pattern. The property defaults are the English entry in that
/// catalog, so tests and any other default playback show English.
/// </summary>
public sealed record NotifyLabels
{
    // Reservations channel definition.
    public string ChannelReservationsName { get; init; } = "Appointments";
    /// <summary>
    /// Each channel pairs a name with a description, so a translation that changes one should keep
    /// its pair in step.
    /// </summary>
    public string ChannelReservationsDesc { get; init; } = "New and cancelled bookings";

    // Reservation title verb.
    public string NewReservation { get; init; } = "New booking";
    /// <summary>
    /// Chosen in place of the "new" title only when the payload carries no title of its own.
    /// </summary>
    public string CancelledReservation { get; init; } = "Booking cancelled";
    public string MovedReservation { get; init; } = "Booking moved";
    public string OpenToView { get; init; } = "Open to view";

    // Orders channel definition.
    public string ChannelOrdersName { get; init; } = "Orders";
    /// <summary>
    /// Describes the channel behind the alerts built from the order titles below.
    /// </summary>
    public string ChannelOrdersDesc { get; init; } = "New guest orders awaiting acceptance";

    // Order LINE alert titles.
    public string NewOrder { get; init; } = "New order";
    /// <summary>
    /// Serves both ready and awaiting-pickup events, which get the same fallback title.
    /// </summary>
    public string OrderReady { get; init; } = "Order ready";

    // Payment alert labels (FR-C-304).
    public string OrderFallback { get; init; } = "Order";
    public string SummaryItems { get; init; } = "Items";
    public string SummaryTotal { get; init; } = "Total";
    /// <summary>
    /// Shown as the whole order body when the payload has neither an item count nor a total.
    /// </summary>
    public string OpenOrder { get; init; } = "Open to view";

    // Leads channel definition.
    public string ChannelLeadsName { get; init; } = "Leads";
    /// <summary>
    /// Kept apart from the lead bodies, which pick callback or website by the payload's source.
    /// </summary>
    public string ChannelLeadsDesc { get; init; } = "Requests from website widgets: callback requests and forms";

    // Lead alert labels (the layered notification system's lead layer):
    // callback requests and website-widget submissions.
    public string NewLead { get; init; } = "New lead";
    /// <summary>
    /// Used only when the trimmed source equals "callback" exactly; any other source gets the
    /// website wording.
    /// </summary>
    public string LeadCallback { get; init; } = "A client asks to be called back";
    public string LeadWebsite { get; init; } = "Website request";
}
