namespace Garvora.Pos.Money;

/// <summary>One settled corporate voucher for the UI, and persisted as the order’s <c>corporateJson</c> ledger marker.
/// <c>Postpaid</c> marks an offline enterprise-postpaid charge (a service that was already rendered): it is also
/// queued as a charge-request so the company is billed, but never reads as a redeemable offline voucher.</summary>
public sealed record AppliedCorporate(string EmployeeName, string ClientName, long RedeemedMinor, bool Postpaid);
