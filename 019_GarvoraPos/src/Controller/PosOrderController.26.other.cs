using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Pos.Design.Session;
using Garvora.Orders;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Money.StoreCredit;
using Garvora.Pos.Taking;
using Garvora.Orders.Taking;
using Garvora.Pos.Sync;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Pos.Controller;

/// <summary>POS line price change: the <c>priceOverride</c> writer.</summary>
public sealed partial class PosOrderController
{

    /// <summary>Step 2 of a store-credit refund: create the gift card on the
    /// shop side with the operation key derived from the refund (safe:
    /// idempotent + reconciled against the shop by opId). A hard reject drops
    /// the saga; any other failure marks the registry step uncertain so it is
    /// retried.</summary>
    public async Task<RefundSaga> SettleGiftCardAsync(RefundSaga saga, CancellationToken ct = default)
    {
        var credit = saga.Credit;
        if (credit is null || credit.Issued || saga.RegistryAccepted) return saga;
        if (saga.AmountMinor <= 0 || credit.PayMode is not ("cash" or "card"))
        {
            RemoveSaga(saga.Id);
            throw new StoreCreditIssueException("tender");
        }
        IssuedGiftCard issued;
        try
        {
            issued = await _giftCards.IssueAsync(
                saga.OwnerId, saga.LocationId, saga.AmountMinor,
                CurrencyFor(saga.LocationId).ToUpperInvariant(),
                PosStoreCredit.CardNote(saga.RefundOpId, credit.SaleNumber),
                credit.Email, credit.Email is null ? null : credit.Lang,
                PosStoreCredit.IssueOpId(saga.RefundOpId), ct);
        }
        catch (GiftCardException knownReject) when (knownReject.Reason != GiftCardReject.Generic)
        {
            RemoveSaga(saga.Id);
            throw new StoreCreditIssueException(knownReject.Reason.ToString());
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw new RefundUncertainException(
                PersistSaga(saga with
                {
                    Registry = RefundStep.Uncertain,
                    RegistryCode = "store_credit_issue"
                }), ex);
        }
        return PersistSaga(saga with
        {
            Registry = saga.Registry == RefundStep.Uncertain
                           && saga.RegistryCode == "store_credit_issue"
                ? RefundStep.Todo : saga.Registry,
            RegistryCode = saga.RegistryCode == "store_credit_issue" ? null : saga.RegistryCode,
            Credit = credit with
            {
                CardId = issued.CardId, Last4 = issued.Last4,
                AmountMinor = saga.AmountMinor,
                Emailed = issued.Emailed == true, Code = issued.Code
            }
        });
    }

    /// <summary>Step 3: fiscal "Gift-Card Sale" receipt — after the card
    /// exists, so the voucher shipped is the voucher sold and a timeout is
    /// reconciled by its op id. An unsettled fiscal step leaves the saga as it
    /// is for a later retry.</summary>
    public async Task<RefundSaga> SettleStoreCreditFiscalAsync(RefundSaga saga, CancellationToken ct = default)
    {
        var credit = saga.Credit;
        if (credit is null || !credit.Issued || credit.Fiscal is "Done" or "Skipped"
            || !saga.RegistryAccepted) return saga;
        // A device restart forgot the old skip decision; the saga step says we
        // deliberately carried this one without fiscalisation.
        if (saga.Fiscal == RefundStep.Skipped)
            return PersistSaga(saga with { Credit = credit with { Fiscal = "Skipped" } });
        if (!saga.FiscalSettled) return saga;
        var currency = CurrencyFor(saga.LocationId);
        double amount = credit.AmountMinor / 100d;
        string receiptLine = PosStoreCreditTexts.ForLocale(_o.Locale).ReceiptLine;
        Garvora.Orders.Pay.FiscalOutcome outcome;
        try
        {
            outcome = await _issuer.StandaloneFiscalOnlyAsync(new StandaloneReceiptInput(
                StandaloneReceiptKind.GiftCardSale, saga.LocationId,
                PosStoreCredit.FiscalOpId(saga.RefundOpId),
                receiptLine, amount, (int)credit.AmountMinor,
                currency, credit.PayMode!, saga.ShiftId, null, null, 20000), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            outcome = new Garvora.Orders.Pay.FiscalOutcome(false, false, ex.Message);
        }
        if (!outcome.Ok && !outcome.Skipped)
            _o.OnError?.Invoke(new InvalidOperationException(outcome.Error ?? "store credit fiscal failed"),
                "store credit fiscal failed");
        return PersistSaga(saga with
        {
            Credit = credit with
            {
                Fiscal = outcome.Ok ? "Done" : outcome.Skipped ? "Skipped" : "Failed"
            }
        });
    }
}
