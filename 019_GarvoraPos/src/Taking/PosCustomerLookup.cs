/*
 * Immutable records for customer lookup at the point of sale: phone-keyed candidates, membership
 * plans, visit history, and a card payload that bundles history, debt and memberships, with a
 * Loading flag that defaults to true.
 */
namespace Garvora.Pos.Taking;

/// <summary>One customer lookup result.</summary>
public sealed record PosCustomerCandidate(
    string Phone,
    string? Name = null,
    int? Visits = null,
    double? Debt = null,
    string? CardLast4 = null);

/// <summary>
/// Counters and balance are nullable, while Currency and Status default to empty strings rather
/// than null.
/// </summary>
public sealed record PosMembership(
    string Id,
    string PlanName,
    string Kind,
    string Currency = "",
    string? CustomerName = null,
    string? CustomerPhone = null,
    string? Last4 = null,
    int? VisitsRemaining = null,
    long? BalanceMinor = null,
    string Status = "");

/// <summary>
/// LastAt is held as text, not as a date type.
/// </summary>
public sealed record PosCustomerHistory(
    string Name,
    int Visits,
    double Spent,
    string LastAt);

/// <summary>One customer's card facts in a single payload.</summary>
public sealed record PosCustomerCard(
    bool Loading = true,
    PosCustomerHistory? History = null,
    double? Debt = null,
    IReadOnlyList<PosMembership>? Memberships = null);
