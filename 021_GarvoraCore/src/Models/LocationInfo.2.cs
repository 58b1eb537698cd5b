using System.Collections.Generic;

namespace Garvora.Core.Models;

/// <summary>
/// Location configuration snapshot returned by the location-config route.
/// </summary>
public sealed record LocationInfo(
    string Id,
    string DisplayName,
    string S3Prefix,
    string Currency,
    string? Country = null,
    string? BusinessType = null,
    bool GuestOrdersBeforeAcceptance = false,
    bool? OnlinePaymentEnabled = null,
    // Location-config `tipPresets`: ordered integer-percent tip options
    // (e.g. [10,15,20]). Null = the API didn't send the field.
    IReadOnlyList<int>? TipPresets = null,
    // Location-config cash-payment discount percentage for this location.
    double CashDiscountPercent = 0,
    // Location-config `taxEnforcement`: whether tax is added on top of prices.
    bool TaxOnTop = false,
    // Location-config `addOnTax`: null when malformed or absent.
    AddOnTaxRule? AddOnTax = null,
    // Location-config `pointRules`: the loyalty conversion rates; null when absent.
    PointRules? PointRules = null,
    // Location-config `corporateFiscal` (wire tags "prepaid" / "postpaid").
    string CorporateFiscal = "prepaid",
    // Location-config `orderTypes`: the configured order types.
    IReadOnlyList<PosCustomOrderType>? OrderTypes = null,
    // Location-config `menuDisplay`: the allergen advisory fields.
    MenuDisplaySettings? MenuDisplay = null);
