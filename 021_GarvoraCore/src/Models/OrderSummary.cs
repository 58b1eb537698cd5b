/*
 * Defines an immutable order summary record whose first fourteen fields must be supplied and whose
 * remaining fields fall back to null, zero or false when omitted.
 */
namespace Garvora.Core.Models;

using System.Text.Json;

using Garvora.Core.Orders;

/// <summary>
/// Record equality compares members by value, but ItemIds is compared by list reference. Two
/// summaries whose item lists hold the same entries in different list instances are therefore
/// unequal, and a with expression shares the same list rather than copying it.
/// </summary>
public sealed record OrderSummary(
    string OrderId,
    int OrderNumber,
    string LocationId,
    string Status,
    double TotalAmount,
    double UnconfirmedAmount,
    string SessionStart,
    string UpdatedAt,
    string QrCode,
    string QrCodeName,
    int ItemsCount,
    bool WaiterCallActive,
    IReadOnlyList<ItemIdRef> ItemIds,
    string InterfaceLanguage,
    string? OrderType = null,
    string? CustomerName = null,
    string? PaymentMethod = null,
    double TipAmount = 0,
    string? WaiterSub = null,
    string? WaiterName = null,
    string? PaymentStatus = null,
    string? ScheduledFor = null,
    string? Source = null,
    bool HandedOver = false,
    int? Guests = null,
    CustodyMarker? Custody = null,
    string? TabName = null,
    int? HeldCourse = null,
    string? HeldSince = null,
    GuestAllergy? GuestAllergy = null,
    JsonElement? StaffMeal = null,
    string? CourierSub = null,
    string? CourierName = null,
    string? CreatedAt = null,
    string? LastItemAt = null,
    string? LastServedAt = null,
    string? LayawayUntil = null,
    OrderAcceptanceFacts? AcceptanceFacts = null);
