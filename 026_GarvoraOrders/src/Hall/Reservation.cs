/*
 * Holds one reservation as a mutable JSON-mapped record in which each property wraps a private
 * field and names the exact JSON key it reads and writes. An instance starts from the
 * parameterless constructor's defaults. System.Text.Json then sets only the properties present in
 * the input, so missing keys keep those defaults. The private copy constructor backs `with`
 * expressions and copies every field one for one.
 */
using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>
/// A booking for a dine-in table, resource, or service item, with its guest
/// details, status and payment state.
/// </summary>
public sealed record Reservation : WireModel
{
    private string _id;
    private string _locationId;
    private string _tableId;
    private string _hallId;
    private string _codeId;
    private string _tableLabel;
    private string _serviceItemId;
    private string _resourceId;
    private string _start;
    private int _durationMinutes;
    private int _partySize;
    private string _name;
    private string _phone;
    private string _comment;
    private string _status;
    private string _source;
    private string _createdAt;
    private string _updatedAt;
    /// <summary>
    /// Unlike the other reference fields, this one is declared nullable; it stays null until a
    /// deposit object is assigned or read from JSON.
    /// </summary>
    private ReservationDeposit? _deposit;
    private string _paymentStatus;
    private string _paymentProvider;
    private string _paymentSessionId;
    private string _paymentChargeId;
    private string _paidAt;

    [JsonPropertyName("id")]
    public string Id { get => _id; set => _id = value; }

    [JsonPropertyName("locationId")]
    public string LocationId { get => _locationId; set => _locationId = value; }

    [JsonPropertyName("tableId")]
    public string TableId { get => _tableId; set => _tableId = value; }

    [JsonPropertyName("hallId")]
    public string HallId { get => _hallId; set => _hallId = value; }

    [JsonPropertyName("codeId")]
    public string CodeId { get => _codeId; set => _codeId = value; }

    [JsonPropertyName("tableLabel")]
    public string TableLabel { get => _tableLabel; set => _tableLabel = value; }

    [JsonPropertyName("serviceItemId")]
    public string ServiceItemId { get => _serviceItemId; set => _serviceItemId = value; }

    [JsonPropertyName("resourceId")]
    public string ResourceId { get => _resourceId; set => _resourceId = value; }

    /// <summary>
    /// Kept as raw text, and nothing in this type parses or validates it.
    /// </summary>
    [JsonPropertyName("start")]
    public string Start { get => _start; set => _start = value; }

    /// <summary>
    /// The constructor does not set this field, so it is 0 whenever the JSON omits durationMinutes.
    /// </summary>
    [JsonPropertyName("durationMinutes")]
    public int DurationMinutes { get => _durationMinutes; set => _durationMinutes = value; }

    [JsonPropertyName("partySize")]
    public int PartySize { get => _partySize; set => _partySize = value; }

    [JsonPropertyName("name")]
    public string Name { get => _name; set => _name = value; }

    [JsonPropertyName("phone")]
    public string Phone { get => _phone; set => _phone = value; }

    [JsonPropertyName("comment")]
    public string Comment { get => _comment; set => _comment = value; }

    [JsonPropertyName("status")]
    public string Status { get => _status; set => _status = value; }

    [JsonPropertyName("source")]
    public string Source { get => _source; set => _source = value; }

    [JsonPropertyName("createdAt")]
    public string CreatedAt { get => _createdAt; set => _createdAt = value; }

    [JsonPropertyName("updatedAt")]
    public string UpdatedAt { get => _updatedAt; set => _updatedAt = value; }

    [JsonPropertyName("deposit")]
    public ReservationDeposit? Deposit { get => _deposit; set => _deposit = value; }

    [JsonPropertyName("paymentStatus")]
    public string PaymentStatus { get => _paymentStatus; set => _paymentStatus = value; }

    [JsonPropertyName("paymentProvider")]
    public string PaymentProvider { get => _paymentProvider; set => _paymentProvider = value; }

    [JsonPropertyName("paymentSessionId")]
    public string PaymentSessionId { get => _paymentSessionId; set => _paymentSessionId = value; }

    [JsonPropertyName("paymentChargeId")]
    public string PaymentChargeId { get => _paymentChargeId; set => _paymentChargeId = value; }

    [JsonPropertyName("paidAt")]
    public string PaidAt { get => _paidAt; set => _paidAt = value; }

    /// <summary>
    /// Runs for `with` expressions: it chains to WireModel's copy constructor, then copies each
    /// field. The copy is shallow, so the copy and the original share one ReservationDeposit
    /// instance, and a change to that deposit's properties shows through both.
    /// </summary>
    private Reservation(Reservation original) : base(original)
    {
        _id = original._id;
        _locationId = original._locationId;
        _tableId = original._tableId;
        _hallId = original._hallId;
        _codeId = original._codeId;
        _tableLabel = original._tableLabel;
        _serviceItemId = original._serviceItemId;
        _resourceId = original._resourceId;
        _start = original._start;
        _durationMinutes = original._durationMinutes;
        _partySize = original._partySize;
        _name = original._name;
        _phone = original._phone;
        _comment = original._comment;
        _status = original._status;
        _source = original._source;
        _createdAt = original._createdAt;
        _updatedAt = original._updatedAt;
        _deposit = original._deposit;
        _paymentStatus = original._paymentStatus;
        _paymentProvider = original._paymentProvider;
        _paymentSessionId = original._paymentSessionId;
        _paymentChargeId = original._paymentChargeId;
        _paidAt = original._paidAt;
    }

    /// <summary>
    /// These defaults apply both to reservations built in code and to deserialized ones whose JSON
    /// lacks the matching keys.
    /// </summary>
    public Reservation()
    {
        // Only Id, Start, Name, CreatedAt and UpdatedAt start as empty strings. TableId, HallId,
        // Phone, the payment fields and the other unset strings stay null, so code that reads them
        // must handle null.
        _id = "";
        _start = "";
        // A missing partySize gives a party of one. Any value the JSON does supply, including 0 or
        // a negative number, is taken as is.
        _partySize = 1;
        _name = "";
        // A reservation counts as pending from the guest source unless the input sets status or
        // source.
        _status = "pending";
        _source = "guest";
        _createdAt = "";
        _updatedAt = "";
    }
}
