using System.Collections.Generic;

namespace Garvora.Pos.Money.TaxFree;

/// <summary>
/// The shop's tax-free part (settings.taxFree). Disabled = the feature is completely invisible: no key,
/// no allowance, no document — the app behaves the same as before.
/// </summary>
public sealed record TaxFreeSettings
{
    /// <summary>
    /// One shared instance from the parameterless constructor: Enabled false, Operator
    /// "globalBlue", MinIncludesVat true, and every nullable member null, including MinTotal. All
    /// members are init-only, so this shared value cannot be altered after construction. A variant
    /// made with a "with" expression is a new record and leaves Default unchanged. Because records
    /// compare by value, a settings object equals Default whenever every member matches, even when
    /// it is a different instance. Changing any property initializer below also changes what
    /// Default holds.
    /// </summary>
    public static TaxFreeSettings Default { get; } = new();

    /// <summary>Master toggle. Off = no tax-free anywhere in the app.</summary>
    public bool Enabled { get; init; } = false;

    /// <summary>The operator: "globalBlue" | "premier" | "custom".</summary>
    public string Operator { get; init; } = "globalBlue";

    /// <summary>Name shown in the UI and the printed document when <see cref="Operator"/> is "custom".</summary>
    public string? OperatorName { get; init; }

    /// <summary>Retailer ID at the operator — if empty, the application request does not show it</summary>
    public string? MerchantId { get; init; }

    /// <summary>Retailer portal (e.g. https://wizard.globalblue.com) — the "open portal" button</summary>
    public string? PortalUrl { get; init; }

    /// <summary>The shop's base threshold (e.g. HU 50,000/non-EU-200,000) — used when the document says nothing else</summary>
    public decimal? MinTotal { get; init; }

    /// <summary>Whether <see cref="MinTotal"/> includes VAT. Default: yes.</summary>
    public bool MinIncludesVat { get; init; } = true;

    /// <summary>Last update, ISO-8601 — the sync's diff flag</summary>
    public string? UpdatedAt { get; init; }
}

/// <summary>
/// One row of the country tax-free dictionary (src/data/taxfree/*.json). The card shows only the verified figures,
/// everything else is drawn from settings. Empty MinTotal = free goods (Finland), no position.
/// </summary>
public sealed record TaxFreeCountryRule(
    string Country,
    string DocKind,
    decimal? MinTotal,
    bool MinIncludesVat,
    bool AcceptsRefundDoc,
    IReadOnlyList<string> PassportExcluded,
    bool ExcludeExcise,
    bool LatinName,
    string Source,
    bool Verified);

/// <summary>
/// A check line with the tax-free sheet's own view: the VAT amount included in the price and whether it belongs
/// to tax-free goods. The request's <c>item</c> token links back to the original line's item id.
/// </summary>
public sealed record TaxFreeLine(
    int Idx,
    string Name,
    string? ItemId,
    double Qty,
    decimal Total,
    int? VatRatePct,
    decimal Vat,
    string? Excluded = null);

/// <summary>The result of the eligibility check</summary>
/// <param name="Ok">May create a document</param>
/// <param name="Block">Why not OK (si.taxfree.block.* key)</param>
/// <param name="Lines">The received lines with true VAT — the preview table shows all of it with its own status</param>
/// <param name="Goods">All of the check's own tax-free goods, before the amount filter — what the print sheet itemizes; the card only gets this</param>
/// <param name="GoodsTotal">Their sum</param>
/// <param name="VatTotal">The tax VAT of <paramref name="Goods"/> — the total line's value on the card</param>
/// <param name="Approx">True when the threshold was computed from ex-VAT totals (settings without MinIncludesVat)</param>
/// <param name="Threshold">The shop's <c>settings.taxFree.minTotal</c> — and whether the goods-total check VAT included</param>
public sealed record TaxFreeCheck(
    bool Ok,
    string? Block,
    IReadOnlyList<TaxFreeLine> Lines,
    IReadOnlyList<TaxFreeLine> Goods,
    decimal GoodsTotal,
    decimal VatTotal,
    bool Approx,
    (decimal Min, bool VatIncl)? Threshold);
