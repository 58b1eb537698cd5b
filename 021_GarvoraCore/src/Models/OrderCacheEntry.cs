using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>Wire shape of one orderCache row — the financial + item projection the
/// deck reads from the feed websocket and refreshes via the orders/checks reads.
/// Numeric aggregates (total, tip, guests, course) keep their wire nullability;
/// consumers substitute defaults at the read site, not here.
/// PORTING.md "Delta/reconciliation".</summary>
public sealed record OrderCacheEntry : WireModel
{
    [JsonPropertyName("iL")] public string? InterfaceLanguage { get; set; }
    /// <summary>
    /// Unlike the other aggregates, the total is non-nullable, so a missing "t" deserialises as 0.
    /// </summary>
    [JsonPropertyName("t")] public double TotalPrice { get; set; }
    [JsonPropertyName("u")] public double? UnconfirmedPrice { get; set; }
    [JsonPropertyName("s")] public string? SessionStart { get; set; }
    // PORTING.md "honest staleness": the compact row's epoch-ms modification time.
    [JsonPropertyName("v")] public string? UpdatedAt { get; set; }
    [JsonPropertyName("lo")] public string? LocationId { get; set; }
    [JsonPropertyName("o")] public string? OrderNumber { get; set; }
    [JsonPropertyName("ic")] public int? ItemsCount { get; set; }
    /// <summary>
    /// Null means the wire row omitted the list, which differs from an empty list.
    /// </summary>
    [JsonPropertyName("it")] public List<ItemIdRef>? ItemIds { get; set; }
    [JsonPropertyName("q")] public string? QrCode { get; set; }
    [JsonPropertyName("qn")] public string? QrCodeName { get; set; }
    [JsonPropertyName("st")] public string? Status { get; set; }
    [JsonPropertyName("wc")] public bool? WaiterCallActive { get; set; }
    /// <summary>
    /// Null when the row carries no fee object; a present object with Enabled false also means no
    /// fee.
    /// </summary>
    [JsonPropertyName("se")] public ServiceFee? ServiceFee { get; set; }
    [JsonPropertyName("ot")] public string? OrderType { get; set; }
    [JsonPropertyName("cu")] public string? CustomerName { get; set; }
    [JsonPropertyName("pm")] public string? PaymentMethod { get; set; }
    [JsonPropertyName("ps")] public string? PaymentStatus { get; set; }
    [JsonPropertyName("ip")] public double? TipAmount { get; set; }
    [JsonPropertyName("cd")] public string? ScheduledFor { get; set; }
    [JsonPropertyName("hn")] public bool? HasNotes { get; set; }
    [JsonPropertyName("w")] public string? WaiterSub { get; set; }
    [JsonPropertyName("wn")] public string? WaiterName { get; set; }
    [JsonPropertyName("lq")] public string? Source { get; set; }
    [JsonPropertyName("ho")] public bool? HandedOver { get; set; }
    // PORTING.md "cover count": compact-row party size, 0..99.
    [JsonPropertyName("gc")] public int? Guests { get; set; }
    // PORTING.md "table naming": custom label only — baseName never rides pushes.
    [JsonPropertyName("tl")] public string? TabName { get; set; }
    // PORTING.md "held / fired": course index"parked" on the kitchen screen.
    [JsonPropertyName("lj")] public int? HeldCourse { get; set; }
    // PORTING.md "waiter-held orders": epoch ms of the hold; computed while held,
    // only below a valid course, cleared on unhold — rides out clear-to-null.
    [JsonPropertyName("hs")] public string? HeldSince { get; set; }
}

/// <summary>An {id, qty} reference inside the order's cached item list. Id matches
/// the grid's ItemId exactly so the open-tab footer can cross-reference the
/// pushing-item detail the grid already carries; S marks a special line.</summary>
public sealed record ItemIdRef : WireModel
{
    [JsonPropertyName("i")] public required string Id { get; set; }
    /// <summary>
    /// Defaults to 1 only when "q" is missing from the row; an explicit 0 is kept.
    /// </summary>
    [JsonPropertyName("q")] public double Qty { get; set; } = 1;
    /// <summary>
    /// Short wire name kept as is; null on ordinary lines.
    /// </summary>
    [JsonPropertyName("s")] public string? S { get; set; }
}

/// <summary>the plugin's discount slice; absent = no check discount.</summary>
public sealed record OrderCheckDiscount : WireModel
{
    [JsonPropertyName("t")] public string? Type { get; set; }
    /// <summary>
    /// Nullable, so a discount type can arrive without a value.
    /// </summary>
    [JsonPropertyName("v")] public double? Value { get; set; }
}

/// <summary>Order-level service charge shape the plugin caches on each order
/// (extensions.serviceFee) — the canonical place the host quotes it, so the deck
/// surfaces the *effective* fee instead of showing none. "fixed" carries an absolute
/// amount in `value`; any other type (the host's default) a percentage of the
/// sub-total. `enabled` false = no fee quoted.</summary>
public sealed record ServiceFee : WireModel
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    /// <summary>
    /// The default applies only when "type" is absent; any value other than "fixed" is read as a
    /// percentage.
    /// </summary>
    [JsonPropertyName("type")] public string? Type { get; set; } = "percentage";
    /// <summary>
    /// An absolute amount for "fixed", otherwise a percentage of the sub-total.
    /// </summary>
    [JsonPropertyName("value")] public double Value { get; set; }
}
