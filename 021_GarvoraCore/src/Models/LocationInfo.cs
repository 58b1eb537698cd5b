using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garvora.Core.Models;

/// <summary>
/// Metadata for a location.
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
    IReadOnlyList<int>? TipPresets = null,
    double CashDiscountPercent = 0.0,
    bool TaxOnTop = false,
    AddOnTaxRule? AddOnTax = null,
    PointRules? PointRules = null,
    string CorporateFiscal = "prepaid",
    IReadOnlyList<PosCustomOrderType>? OrderTypes = null,
    MenuDisplaySettings? MenuDisplay = null,
    string? PosServiceMode = null,
    DeliveryQuoteConfig? DeliveryConfig = null,
    GeoPoint? Venue = null,
    string? LogoUrl = null,
    string? Language = null,
    IReadOnlyList<string>? EnabledLanguages = null,
    string? GuestOrderAcceptance = null
);
