using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

/// <summary>
/// Delivery details captured at the POS before a delivery ticket is created.
/// <paramref name="Address"/> is free text (a pasted Google Maps link or a typed address);
/// <paramref name="PayMethod"/> defaults to "cash" and is normalized by <see cref="PosDeliveryPay"/>.
/// </summary>
/// <param name="Address">Free-text delivery address (a pasted Maps link, coordinates, or a typed address).</param>
/// <param name="Notes">Optional delivery notes (door code, tower A...).</param>
/// <param name="PayMethod">Normalized payment method: "cash" or "card".</param>
public sealed record PosDeliveryDetails(
    string Address,
    string? Notes = null,
    string PayMethod = PosDeliveryPay.Cash)
{
    /// <summary>The resolved point, or null.</summary>
    public GeoPoint? Point { get; init; }

    /// <summary>The normalized address text <see cref="Point"/> corresponds to.</summary>
    public string? QuotedAddress { get; init; }

    /// <summary>A manual fee override; null when derived from the quote.</summary>
    public double? ManualFee { get; init; }

    /// <summary>A resolution is in flight.</summary>
    public bool Geocoding { get; init; }

    /// <summary>The last resolution found no geocodable point.</summary>
    public bool GeocodeMissed { get; init; }
}

/// <summary>Normalization, validation, and order-payload mapping for POS delivery details.</summary>
public static class PosDelivery
{
    /// <summary>Mirrors the portal's address limit.</summary>
    public const int AddressMax = 300;

    /// <summary>The portal's delivery-notes limit.</summary>
    public const int NotesMax = 300;

    /// <summary>Parses a fee (accepts "3,50": comma as decimal separator). Null/garbage/negative → null.</summary>
    public static double? ParseFee(string? text)
    {
        // Commas become dots before an invariant-culture parse, so "3,50" reads as 3.5 whatever
        // the device's locale.
        var t = text?.Trim().Replace(',', '.');
        if (string.IsNullOrEmpty(t)) return null;
        // Float allows an exponent ("1e1" is 10). The finite check drops the "NaN" and "Infinity"
        // that the parse accepts. Zero is kept; negatives give null.
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value) || value < 0) return null;
        return PosDeliveryQuote.Round2(value);
    }

    private static string? Clip(string? s, int max)
    {
        var t = s?.Trim();
        // Whitespace-only input becomes null. Normalize then turns a blank address into "" and
        // blank notes into null.
        if (string.IsNullOrEmpty(t)) return null;
        // Trimming happens before clipping, so the limit counts only the text that is kept.
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>Trims and limits the fields; an empty notes becomes null; the method is normalized.</summary>
    public static PosDeliveryDetails Normalize(string? address, string? notes, string? payMethod)
        => new(Clip(address, AddressMax) ?? "", Clip(notes, NotesMax), PosDeliveryPay.Normalize(payMethod));

    /// <summary>
    /// Whether a press should proceed to create a delivery ticket: POS name and valid phone plus
    /// a non-empty address.
    /// </summary>
    public static bool Valid(PosTicketCustomer? customer, PosDeliveryDetails? d)
        => d is not null
            && customer is not null
            && !string.IsNullOrWhiteSpace(customer.Name)
            && PosCustomer.PhoneOk(customer.Phone)
            && !string.IsNullOrWhiteSpace(d.Address);

    /// <summary>
    /// The order payload carrying the customer/delivery details. <paramref name="fee"/> is written
    /// as "fee" on the "delivery" object <b>only</b> when > 0. The point fields for
    /// <paramref name="quote"/> and <paramref name="stale"/> are added to "delivery" by
    /// <see cref="PosDeliveryQuote.PutPointFields"/>.
    /// </summary>
    public static JsonObject OrderFields(
        PosTicketCustomer? customer,
        PosDeliveryDetails d,
        double fee = 0,
        PosDeliveryQuoteResult? quote = null,
        bool stale = false)
    {
        var c = new JsonObject();
        var name = customer?.Name?.Trim();
        // A missing or blank name leaves "name" out rather than sending it empty.
        if (name is { Length: > 0 }) c["name"] = name;
        var phone = PosCustomer.E164(customer?.Phone);
        if (phone is { Length: > 0 }) c["phone"] = phone;
        // "address" is always written, even when blank; Valid is what keeps a blank address from
        // creating a ticket.
        var s = new JsonObject { ["address"] = d.Address.Trim() };
        var notes = d.Notes?.Trim();
        if (notes is { Length: > 0 }) s["notes"] = notes;
        // A zero, negative or non-finite fee omits "fee" entirely rather than writing 0.
        if (fee > 0 && double.IsFinite(fee)) s["fee"] = PosDeliveryQuote.Round2(fee);
        // Point fields go on the same "delivery" object as the fee, not on the top level.
        PosDeliveryQuote.PutPointFields(s, d.Point, quote, stale);
        // The method is normalized again because the record constructor accepts any string.
        return new JsonObject
        {
            ["customer"] = c,
            ["delivery"] = s,
            ["paymentMethod"] = PosDeliveryPay.Normalize(d.PayMethod)
        };
    }

    /// <summary>
    /// Puts a delivery ticket's customer/delivery details into the order payload; delivery-ticket
    /// only: non-delivery orders carry no delivery details.
    /// </summary>
    public static void PutCreate(JsonObject payload, TakingUi t)
    {
        // A non-delivery ticket, or one with no Delivery, leaves the payload untouched.
        if (!t.IsDeliveryTicket || t.Delivery is not { } delivery) return;
        // Each node is cloned because a JsonNode can have only one parent, and these already
        // belong to the object OrderFields built. Matching keys in the payload are overwritten.
        foreach (var (k, v) in OrderFields(t.Customer, delivery,
            t.DeliveryFeeAmount, t.DeliveryQuote, t.DeliveryStale))
            payload[k] = v?.DeepClone();
    }

    /// <summary>
    /// Whether the order carries a "piiVault" object among its unknown fields.
    /// </summary>
    public static bool HasPiiMarker(OrderFile? order)
        => order?.UnknownFields is { } unknown
            && unknown.TryGetValue("piiVault", out var vault)
            && vault.ValueKind == JsonValueKind.Object;

    /// <summary>
    /// The delivery address + notes riding a request body's "delivery" object, or
    /// null when absent/blank.
    /// </summary>
    public static (string Address, string? Notes)? AddressOfPii(JsonObject? data)
    {
        // Non-string values, such as a number or an object, count as absent, the same as blank
        // text.
        static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s)
            ? s!.Trim() is { Length: > 0 } t ? t : null : null;
        if (data?["delivery"] is not JsonObject d) return null;
        // Notes without a usable address give null for the whole result.
        if (Str(d["address"]) is not { } address) return null;
        return (address, Str(d["notes"]));
    }

    /// <summary>
    /// The delivery address + notes of an order, or null when the address is absent/blank.
    /// </summary>
    public static (string Address, string? Notes)? AddressOf(OrderFile? order)
        => order?.Delivery?.Address?.Trim() is { Length: > 0 } address
            ? (address, order.Delivery.Notes?.Trim() is { Length: > 0 } notes ? notes : null)
            : null;
}

/// <summary>
/// The resolved quote for an address: a fee, an outside-area flag, the method, and the
/// zone/eta/distance details, plus the minimum-order and free-from thresholds.
/// </summary>
public sealed record PosDeliveryQuoteResult(
    double? Fee,
    bool OutsideZone,
    string Method,
    string? ZoneId = null,
    string? ZoneName = null,
    double? EtaMinutes = null,
    double? MinOrder = null,
    double? FreeFrom = null,
    double? DistanceKm = null);

/// <summary>
/// The non-blocking advisories derived from a quote. All false / null = no notice.
/// </summary>
public sealed record PosDeliveryNotices(
    bool OutsideZone,
    double? BelowMinOrder,
    double? FreeByThreshold)
{
    /// <summary>No notice.</summary>
    public static PosDeliveryNotices None { get; } = new(false, null, null);
}
