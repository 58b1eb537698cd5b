using System.Text.Json;
using Garvora.Print;

namespace Garvora.Pos.Money.TaxFree;

/// <summary>Tourist the tax-free form is issued to.</summary>
public sealed record TaxFreeTourist(
    string Name,
    string Passport,
    string PassportCountry,
    string? ResidenceCountry = null)
{
    /// <summary>
    /// One shared instance built once. ResidenceCountry is set to an empty string, not the null
    /// default, so a null check alone won't spot this placeholder.
    /// </summary>
    public static TaxFreeTourist Empty { get; } = new("", "", "", "");
}

/// <summary>Tax-free form recorded against a receipt.</summary>
public sealed record TaxFreeMark(
    string Status,
    string Kind,
    string Operator,
    string FormNumber,
    string PassportCountry,
    string PassportLast4,
    string ResidenceCountry,
    decimal GoodsTotal,
    decimal VatTotal,
    IReadOnlyList<int> Lines,
    string IssuedAt,
    string? VoidedAt,
    string? VoidReason)
{
    /// <summary>
    /// Ordinal, case-sensitive match. Any other Status value, including "Issued", counts as not
    /// issued.
    /// </summary>
    public bool Issued => Status == "issued";
}

/// <summary>Tax summary of a receipt.</summary>
public sealed record TaxFreeReceiptTax(
    decimal Total,
    bool Inclusive,
    IReadOnlyList<decimal> RatesPct);

/// <summary>Single receipt line considered for a tax-free form.</summary>
public sealed record TaxFreeReceiptItem(
    int Idx,
    string Name,
    string ItemId,
    double Qty,
    decimal LineTotal,
    string ItemType,
    string VatToken,
    bool Excise,
    int? RefIdx = null);
