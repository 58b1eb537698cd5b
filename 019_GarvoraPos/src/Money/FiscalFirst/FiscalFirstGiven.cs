using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>The given of one FiscalFirst fiscalisation pass: the country, the business type, the POS
/// settings blob, the KKT capabilities and the order being fiscalised.</summary>
public sealed record FiscalFirstGiven
{
    /// <summary>Country code.</summary>
    public string Country { get; init; }

    /// <summary>BusinessType value from the POS settings.</summary>
    public string BusinessType { get; init; }

    /// <summary>Whether a business type was set explicitly.</summary>
    public bool BusinessTypeExplicit { get; init; }

    /// <summary>The raw POS settings node as it arrived.</summary>
    public JsonNode? Settings { get; init; }

    /// <summary>Whether a KKT is available.</summary>
    public bool KktAvailable { get; init; }

    /// <summary>Whether the KKT supports correction items.</summary>
    public bool KktCorrectionItems { get; init; }

    /// <summary>The order's total amount.</summary>
    public double OrderTotal { get; init; }

    /// <summary>The order's payment status.</summary>
    public string PaymentStatus { get; init; }

    /// <summary>The order's state covering.</summary>
    public FiscalFirstOrderState State { get; init; }
}

/// <summary>The state covering of a delivered order: the textual state name plus the payment method and
/// amount.</summary>
public sealed record FiscalFirstOrderState(string State, string Method, double Amount);

/// <summary>One fiscalisation doc: a sale or a correction. The optional tags carry the fiscal tag values
/// 1214, 1031, 1081 and 1173, and Paper the paper-form flag for the doc.</summary>
public sealed record FiscalFirstDoc(string Kind, string Method, double Amount,
    int? Tag1214 = null, double? Tag1031 = null, double? Tag1081 = null, int? Tag1173 = null, bool? Paper = null);
