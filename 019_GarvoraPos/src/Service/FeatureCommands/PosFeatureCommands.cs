using Garvora.Pos.Catalog;
using Garvora.Pos.Money.GiftCardLoad;

namespace Garvora.Pos.Service.FeatureCommands;

/// <summary>Product command ids, labels, hints and per-ticket enablement.</summary>
public static class PosFeatureCommands
{
    public const string GiftCardBalance = "giftCardBalance";
    public const string LineDiscount = "lineDiscount";
    public const string PromoCode = "promoCode";
    public const string TipsDeclare = "tipsDeclare";
    public const string FiscalOps = "fiscalOps";
    public const string FiscalDebts = "fiscalDebts";
    public const string PrecheckLang = "precheckLang";

    /// <summary>
    /// Every id listed here has a Label arm and a Rules row, so a new command needs all three.
    /// </summary>
    public static IReadOnlyList<string> Ids { get; } = new[]
    {
        GiftCardBalance,
        LineDiscount,
        PromoCode,
        TipsDeclare,
        FiscalOps,
        FiscalDebts,
        PrecheckLang,
    };

    /// <summary>Count key for the debts badge. Not a fact itself.</summary>
    public const string FiscalDebtsCount = "feature.fiscalDebts";

    /// <summary>The wire label of a command, or <c>null</c> when it has no product row here (a future one a too-old client merely
    ///  hides).</summary>
    public static string? Label(string id, PosFeatureCommandsTexts t, bool lineHasDiscount = false)
    {
        // Unknown ids map to null so the caller can hide them. LineDiscount switches to the remove
        // wording when the selected line already has a discount.
        return id switch
        {
            GiftCardBalance => "🎁 " + t.GiftCardBalance,
            LineDiscount => "% " + (lineHasDiscount ? t.LineDiscountRemove : t.LineDiscount),
            PromoCode => "🏷 " + t.PromoCode,
            TipsDeclare => "💵 " + t.TipsDeclare,
            FiscalOps => "🧮 " + t.FiscalOps,
            FiscalDebts => "🧾 " + t.FiscalDebts,
            PrecheckLang => "🌐 " + t.PrecheckLang,
            _ => null,
        };
    }

    /// <summary>The reason a launcher says while keeping a fact-disabled command visible, in a waiter's words; <c>null</c>
    ///  when nothing is off.</summary>
    public static string? Hint(string id, PosCommandContext c, PosFeatureCommandsTexts t) => id switch
    {
        LineDiscount when !c.Has(Facts.LineDiscountAdd) && !c.Has(Facts.LineDiscountRemove) => t.PickLine,
        PromoCode when !c.HasLines && !c.Has(Facts.CouponApplied) => t.EmptyTicket,
        PrecheckLang when !c.HasLines && !c.HasOrderAny => t.EmptyTicket,
        FiscalDebts when c.Count(FiscalDebtsCount) <= 0 => t.FiscalDebtsNone,
        FiscalDebts => PosFeatureCommandsTexts.Fill(t.FiscalDebtsCount, "n", c.Count(FiscalDebtsCount).ToString(System.Globalization.CultureInfo.InvariantCulture)),
        FiscalOps => t.FiscalOpsHint,
        _ => null,
    };

    /// <summary>Fact names read on the host — never strings typed at the call site.</summary>
    public static class Facts
    {
        public const string On = "feature.on";
        public const string Discounts = "feature.discounts";
        public const string LineDiscountAdd = "feature.lineDiscount.add";
        public const string LineDiscountRemove = "feature.lineDiscount.remove";
        public const string CouponApplied = "feature.coupon";
        /// <summary>
        /// Among the rules, this fact gates only FiscalDebts.
        /// </summary>
        public const string Ru = "feature.ru";
        /// <summary>
        /// Gates PrecheckLang, which the rules also drop in retail whatever this fact says.
        /// </summary>
        public const string GuestLangs = "feature.guestLangs";
    }

    /// <summary>Outcome of a balance probe: a blocked card never shows a number.</summary>
    public abstract record BalanceOutcome
    {
        /// <summary>
        /// The private constructor leaves the nested Ok and No as the only outcomes, so a switch
        /// over them covers every case.
        /// </summary>
        private BalanceOutcome()
        {
        }

        /// <summary>
        /// Last4 can hold fewer than four characters when the typed code was that short.
        /// </summary>
        public sealed record Ok(string Last4, long BalanceMinor) : BalanceOutcome;
        public sealed record No(string Text) : BalanceOutcome;
    }

    public static BalanceOutcome Balance(GiftCardLoadMode mode, string code, PosGiftCardLoadTexts t)
    {
        // Only a loadable card yields a number. Activate, Blocked and any other mode give waiter
        // text instead. A Load with an empty Last4 falls back to the tail of the typed code.
        return mode switch
        {
            GiftCardLoadMode.Load a => new BalanceOutcome.Ok(string.IsNullOrEmpty(a.Last4) ? Tail(code) : a.Last4, a.BalanceMinor),
            GiftCardLoadMode.Activate => new BalanceOutcome.No(t.BlockedNotActivated),
            GiftCardLoadMode.Blocked b => new BalanceOutcome.No(PosGiftCardLoad.BlockedText(t, b.Reason)),
            _ => new BalanceOutcome.No(t.BlockedInvalid),
        };
    }

    /// <summary>
    /// Codes of four characters or fewer come back whole, so "12" stays "12" and "1234567890"
    /// becomes "7890". An empty code gives an empty tail.
    /// </summary>
    private static string Tail(string code) => code.Length <= 4 ? code : code.Substring(code.Length - 4);

    /// <summary>Contributed the same way a disabled module contributes nothing. Every row needs its feature fact; the ticket
    ///  rows also need the host to be taking orders.</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = new PosCommandRule[]
    {
        new PosCommandRule(GiftCardBalance, c =>
            c.Has(Facts.On) && c.Taking ? new PosCommandState(GiftCardBalance, c.Online) : null),
        new PosCommandRule(LineDiscount, c =>
            c.Has(Facts.On) && c.Taking && c.Has(Facts.Discounts) ? new PosCommandState(LineDiscount, !c.TicketBusy && (c.Has(Facts.LineDiscountAdd) || c.Has(Facts.LineDiscountRemove))) : null),
        new PosCommandRule(PromoCode, c =>
            c.Has(Facts.On) && c.Taking && c.Has(Facts.Discounts) ? new PosCommandState(PromoCode, !c.TicketBusy && (c.HasLines || c.Has(Facts.CouponApplied))) : null),
        new PosCommandRule(TipsDeclare, c => c.Has(Facts.On) ? new PosCommandState(TipsDeclare, Enabled: true) : null),
        new PosCommandRule(FiscalOps, c => c.Has(Facts.On) ? new PosCommandState(FiscalOps, Enabled: true) : null),
        new PosCommandRule(FiscalDebts, c =>
            c.Has(Facts.On) && c.Has(Facts.Ru) ? new PosCommandState(FiscalDebts, Enabled: true, Badge: c.Count(FiscalDebtsCount)) : null),
        new PosCommandRule(PrecheckLang, c =>
            c.Has(Facts.On) && c.Taking && !c.Retail && c.Has(Facts.GuestLangs) ? new PosCommandState(PrecheckLang, !c.TicketBusy && (c.HasLines || c.HasOrderAny)) : null),
    };
}
