/*
 * Declares ICheckoutPorts, the set of calls checkout uses for order detail, location lookup, flash
 * messages, approvals, debt limits, terminal probes, card charges, tips and the customer display.
 * Enums for bill saves, payment routes, sent-line status, shift sections and submit kinds sit
 * beside it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Pos.Card;
using Garvora.Pos.Controller;
using Garvora.Pos.Hotel;
using Garvora.Pos.Money;

namespace Garvora.Pos.Host;

public enum BillSaveKind { Opened, Failed, Queued, Elsewhere }

public interface ICheckoutPorts
{
    void OpenDetail(OrderSummary order);
    void CloseDetail();
    LocationInfo Location(string locationId);
    void Flash(string text);
    Task RefreshOrdersAsync();
    /// <summary>
    /// approval defaults to null, so Audit() may be called without an approval.
    /// </summary>
    ReceiptAudit Audit(ReceiptApproval approval = null);
    Task<ReceiptApproval> RequestApprovalAsync(ApprovalKind kind, string detail);
    /// <summary>
    /// A nullable bool, so callers must handle null separately from false.
    /// </summary>
    bool? CanApprove { get; }
    CheckoutActor Actor { get; }
    /// <summary>
    /// Returns a nullable long, so a missing limit arrives as null rather than zero.
    /// </summary>
    Task<long?> DebtLimitMinorAsync(string locationId, CancellationToken ct);
    Task<TerminalInfo> ProbeTerminalAsync(string locationId, CancellationToken ct);
    bool CardBusy { get; }
    bool StartCardCharge(CardChargeRequest request);
    void OfferTipAfter(TipAfterTarget target);
    void ClearTipAfter();
    void ShowOnCustomerDisplay(IReadOnlyList<string> lines);
}

public enum PayRoute { Ignore, CardBusy, Terminal, Proceed, TerminalUnavailable }

public enum SentLineStatus { New, Preparing, Ready, Served, Cancelled }

public enum ShiftSectionKind { Loading, RequiredGate, WarningNone, AutoSelected, Picker }

public enum SubmitKind { SendNew, Charge, SendToKitchen, SendToCourier }
