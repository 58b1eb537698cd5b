using Garvora.Core.Models;
using Garvora.Pos.Card;
using Garvora.Pos.Money;

namespace Garvora.Pos.Host;

/// <summary>
/// What the checkout flow needs from the POS host.
/// </summary>
public interface ICheckoutPorts {
    /// <summary>
    /// Opening and closing the detail are the host's job; the checkout flow only asks for them.
    /// </summary>
    void OpenDetail(OrderSummary order);
    void CloseDetail();
    /// <summary>
    /// Null when the host does not know the location; callers must handle the miss.
    /// </summary>
    LocationInfo? Location(string locationId);
    /// <summary>
    /// Flash is a brief announcement, not a prompt; it waits for no answer.
    /// </summary>
    void Flash(string text);
    /// <summary>
    /// Awaited so the orders list reflects a finished charge before the flow continues.
    /// </summary>
    Task RefreshOrdersAsync();

    /// <summary>The typed risk audit for the action in hand.</summary>
    ReceiptAudit Audit(ReceiptApproval? approval = null);

    /// <summary>Prompt for approval; null = cancelled.</summary>
    Task<ReceiptApproval?> RequestApprovalAsync(ApprovalKind kind, string detail);

    /// <summary>
    /// Whether the signed-in staff can approve a money rule; null when it
    /// cannot be verified.
    /// </summary>
    bool? CanApprove { get; }

    /// <summary>Who is acting at the register.</summary>
    CheckoutActor Actor { get; }

    /// <summary>The location's customer debt limit, in minor units.</summary>
    Task<long?> DebtLimitMinorAsync(string locationId, CancellationToken ct);

    /// <summary>The card terminal reachable from this station.</summary>
    Task<TerminalInfo?> ProbeTerminalAsync(string locationId, CancellationToken ct);

    /// <summary>A card charge is in flight; new card tenders wait their turn.</summary>
    bool CardBusy { get; }

    /// <summary>
    /// Hand the terminal a card charge. False = the charge was refused.
    /// </summary>
    bool StartCardCharge(CardChargeRequest request);

    /// <summary>Offer to record a tip after the charge.</summary>
    void OfferTipAfter(TipAfterTarget target);

    /// <summary>Clear this station's standing tip offer.</summary>
    void ClearTipAfter();

    /// <summary>Put the ticket lines on the customer display.</summary>
    void ShowOnCustomerDisplay(IReadOnlyList<string> lines);
}
