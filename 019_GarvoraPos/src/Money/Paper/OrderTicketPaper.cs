/*
 * Maps an order-ticket record into a PaperInput built from the guest texts for its language, then
 * renders it with the applied print settings. The items hold the channel label with the time, plus
 * a table row when a table name is set. The order number is shown as a big bold total. A tracking
 * URL turns on both the QR and a tracking caption placed above the footer text.
 */
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money.Paper;

/// <summary>Order ticket the guest picks up.</summary>
public sealed record OrderTicketData(string OrderNumber, string Channel, string Time, string Lang, string? LocationName = null, string? TableName = null, string? TrackUrl = null);

public static class OrderTicketPaper
{
    /// <summary>
    /// An unknown channel yields an empty label rather than throwing.
    /// </summary>
    public static string ChannelLabel(string channel, IReadOnlyDictionary<string, string> l) => channel switch
    {
        "dine-in" => l["channelDineIn"],
        "pickup" => l["channelPickup"],
        "delivery" => l["channelDelivery"],
        "aggregator" => l["channelAggregator"],
        _ => "",
    };

    /// <summary>
    /// Normalizes the number so that exactly one '#' is added later. For example, " #12 " becomes
    /// "12", and a null input becomes "".
    /// </summary>
    public static string Number(string n) => (n ?? "").Trim().TrimStart('#');

    public static PaperInput ToInput(OrderTicketData d)
    {
        var l = PaperTexts.For(PaperTexts.Guest, d.Lang);
        var ch = ChannelLabel(d.Channel, l);
        var items = new List<PaperItem>();
        // When the channel is unknown but a time exists, a single space stands in for the label so
        // the row still prints.
        if (ch.Length > 0 || d.Time.Length > 0)
            items.Add(new PaperItem(ch.Length > 0 ? ch : " ", d.Time));
        if (!string.IsNullOrEmpty(d.TableName))
            items.Add(new PaperItem(l["table"], d.TableName!));

        var tracked = !string.IsNullOrEmpty(d.TrackUrl);
        return new PaperInput
        {
            Title = string.IsNullOrEmpty(d.LocationName) ? null : d.LocationName,
            Subtitle = l["orderTicketTitle"],
            Items = items,
            Totals = [new PaperTotal(l["orderNumber"], "#" + Number(d.OrderNumber), Big: true, Bold: true)],
            Qr = tracked ? d.TrackUrl : null,
            Footer = string.Join("\n", (tracked ? new[] { l["trackCaption"] } : Array.Empty<string>()).Append(l["orderTicketFooter"])),
        };
    }

    public static PrintDocument Build(OrderTicketData d, PrintDocApplied ap) => ToInput(d).Build(ap);
}
