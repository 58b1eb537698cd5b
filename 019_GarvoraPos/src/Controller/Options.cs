using System.Text.Json.Nodes;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// Typed configuration for the orchestrator. Shared by every surface — the CLI doubles as the reference
/// embedding, so neither reads the ambient process locale (<c>LANG</c>) itself: a surface picks its message
/// language here and passes it in <see cref="Locale"/>.
/// </summary>
/// <remarks>
/// Each member that has a sensible host default is one of the contracts this package re-exports from
/// <c>@orders/orders</c> (<see cref="TimeProvider"/> included): there <c>null</c> means "fall back to the host's
/// built-in" rather than "disabled", so an absent member behaves exactly like an unset option.
/// </remarks>
public sealed record PosControllerOptions
{
    /// <summary>BCP-47 language tag for the cashier screen's own strings (<c>"en"</c> by default).</summary>
    public string Locale { get; init; } = "en";

    /// <summary>How a re-scan of a product already in the draft is recorded — the host's explicit per-controller policy.</summary>
    public AddItemsMode AddItemsMode { get; init; } = AddItemsMode.Stack;

    /// <summary>Cashier-screen strings (captions, journal advisories). Every entry has an English default.</summary>
    public PosText Text { get; init; } = PosText.En;

    /// <summary>
    /// Clock for creation timestamps and order sanitization (<c>SetTimeProvider</c> in .NET). Defaults to
    /// <see cref="TimeProvider.System"/>.
    /// </summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>Injectable delay for the terminal wait (the Tauri surface supplies a real timer; tests a fake one).</summary>
    /// <remarks>
    /// Returns <c>null</c> when no delay is supplied; the controller then falls back to
    /// <see cref="Task.Delay(TimeSpan, CancellationToken)"/> per poll (never busy-loops).
    /// </remarks>
    public Func<TimeSpan, CancellationToken, Task>? Delay { get; init; }

    /// <summary>Client-side <c>o_*</c> id for a dine-in tab; <c>null</c> ⇒ <c>o_</c> + GUIDv7 hex (<c>OrderCatalog.RandomId</c>).</summary>
    public Func<string>? NewOrderId { get; init; }

    /// <summary>Client-side <c>ol_*</c> id for a draft line; <c>null</c> ⇒ <c>ol_</c> + GUIDv7 hex (<c>RandomId</c>).</summary>
    public Func<string>? NewLineId { get; init; }

    /// <summary>Fresh per-operation idempotency key (reused across a same-operation retry); <c>null</c> ⇒ <c>op_</c> + GUIDv7 hex (<c>RandomId</c>).</summary>
    public Func<string>? NewOpId { get; init; }

    /// <summary>
    /// Host notification for a swallowed error: the exception and the failing method name
    /// (<c>"OpenDineInOrderAsync"</c>, …). The observable state still comes from <see cref="PosErrorKind"/> and
    /// <see cref="PosControllerState.Busy"/>; this is observability only (e.g. the CLI logs to stderr), never control flow.
    /// </summary>
    public Action<Exception, string>? OnError { get; init; }
}

/// <summary>
/// Input for <see cref="PosController.IssueAsync"/> — the request body cashier-gateway's <c>issueAndWait</c>
/// accepts. The client-sent fields (<c>locationId</c>, <c>receiptOpId</c>, <c>lines</c>, <c>subtotal</c>,
/// <c>discount</c>, <c>tip</c>, <c>deliveryFee</c>, <c>tax</c>, <c>locale</c>) live on
/// <see cref="Orders.Pay.IssueRemoteReceiptInput"/>; this record adds the gateway-enriched
/// <c>audit</c> / <c>terminal</c> and the optional stored-value entitlement tender.
/// </summary>
/// <remarks>
/// Every monetary amount is a major-unit number as cashier-gateway sends it — gateway validation (not this
/// package) is the fail-closed validation surface, and the same body forwards unchanged to cashier-server's
/// <c>/v1/issue-and-wait</c>. <see cref="Sale"/>'s <c>lines[*].process_by</c> UUIDs reference
/// <see cref="IssueRequest.ProcessPrincipals"/>; the dine-in <c>order_id</c> is taken from the taken order's
/// client-owned id.
/// </remarks>
public sealed record PosIssueInput(
    Orders.Pay.IssueRemoteReceiptInput Sale,
    ReceiptAudit? Audit = null,
    JsonObject? Terminal = null,
    StoredValueTender? StoredValue = null);

/// <summary>
/// Input for <see cref="PosController.IssueStandaloneReceiptAsync"/> — the cash confirmed-close and
/// standalone manual-credit (cash interaction) flows, the receipts cashier-gateway's
/// <c>buildCashConfirmedCloseRequest</c> / <c>buildManualCreditRequest</c> issue around (also
/// opening-float adjustments, but those are not part of cashier-pos). The operator's typed
/// figure is forwarded verbatim as both <c>amount</c> and the one-unit <c>payment_splits</c> entry. Kinds and
/// precise semantics: cashier-gateway's <c>spec/standalone-receipt.md</c> / README.
/// </summary>
/// <remarks>
/// <see cref="FiscalMinor"/> is caller-computed (<c>Math.round(amount×100)</c>, as the gateway builders do).
/// </remarks>
/// <param name="Kind">Which standalone-receipt request to build (exact tags: <c>close_confirmation</c> / <c>manual_credit</c>).</param>
/// <param name="LocationId">Client-supplied location identity (gateway <c>locationId</c>, exact-matched <c>configured_locations</c>).</param>
/// <param name="ReceiptOpId">1–64-char <c>[A-Za-z0-9_-]</c> idempotency key, STABLE across retries of one operation; the same identity-plane value backs any consent key / envelope-id sent alongside.</param>
/// <param name="LineName">Fiscal receipt line name the gateway renders as-is (e.g. close status advisory / the manual-credit advisory).</param>
/// <param name="Amount">Major-unit monetary amount (> 0); cashier-server rejects non-positive.</param>
/// <param name="FiscalMinor">Fiscal minor units for the receipt line (gateway builders compute <c>Math.round(amount×100)</c>).</param>
/// <param name="Currency">ISO 4217 alphabetic code.</param>
/// <param name="Method">Payment method (gateway-selected, e.g. <c>"cash"</c>); single-method splits.</param>
/// <param name="ShiftId">Required for <c>close_confirmation</c>: the client-generated shift correlation UUID; ignored for <c>manual_credit</c>.</param>
/// <param name="Audit">Client audit context; sender timestamps are observability only (gateway's <c>receiptAudit</c> builder). Null for incomplete sessions.</param>
/// <param name="Terminal">Gateway-enriched rich per-interaction operator/terminal snapshot. Null when unknown.</param>
/// <param name="TimeoutMs">Gateway-bounded combined wait (ms, > 0). A missed window collapses in the CONTROLLER to a RECEIPT_PENDING outcome informing the cashier the close/credit is committed but the receipt is still in flight (cashier-pos's role-truthful timeout policy); the raw failure stays in the journal/log.</param>
public sealed record StandaloneReceiptInput(
    StandaloneReceiptKind Kind,
    string LocationId,
    string ReceiptOpId,
    string LineName,
    double Amount,
    int FiscalMinor,
    string Currency,
    string Method,
    string? ShiftId = null,
    ReceiptAudit? Audit = null,
    JsonObject? Terminal = null,
    int TimeoutMs = 20000);
