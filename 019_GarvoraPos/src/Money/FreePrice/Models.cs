/*
 * Immutable records hold the free-price configuration, operator and approver permissions, the
 * order state that can lock an order, and a risk event. Init-only properties fix settings once an
 * object initializer ends, and unset options keep the defaults shown.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.FreePrice
{
    public sealed record PosFreePriceSettings
    {
        public bool OpenAmount
        {
            get;
            init;
        }

        public bool PriceOverride
        {
            get;
            init;
        }

        public bool PinAlways
        {
            get;
            init;
        }

        public bool ReasonRequired
        {
            get;
            init;
        } = true;

        public IReadOnlyList<string> Reasons
        {
            get;
            init;
        } = PosFreePrice.AllReasons;

        public string OpenAmountName
        {
            get;
            init;
        }

        public JsonObject OpenAmountTax
        {
            get;
            init;
        }

        public string OpenAmountSubject
        {
            get;
            init;
        } = "service";

        /// <summary>
        /// Null sets no amount limit, and MaxUpPercent is also null by default, while
        /// MaxDownPercent defaults to 50.
        /// </summary>
        public double? MaxAmount
        {
            get;
            init;
        }

        public double? MaxUpPercent
        {
            get;
            init;
        }

        public double? MaxDownPercent
        {
            get;
            init;
        } = 50;
    }

    public sealed record FreePriceOperator(string Sub, bool CanOpenAmount, bool CanPriceOverride);

    public sealed record FreePriceApprover(string Sub, bool CanApprove = true);

    public sealed record FreePriceOrderState(
        string PaymentStatus = null,
        bool InPayment = false,
        string FiscalFirstState = null)
    {
        /// <summary>
        /// Any one condition locks the order: "pending", InPayment true is locked, but "pending",
        /// false, null is not, and the string comparisons are exact and case-sensitive.
        /// </summary>
        public bool Locked => PaymentStatus == "paid" || InPayment || FiscalFirstState == "awaiting";
    }

    public sealed record FreePriceRiskEvent(string Type, double Amount, string ReasonCode, string ApprovedBySub);
}
