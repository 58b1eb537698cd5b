namespace Garvora.Pos.Card;

/// <summary>Card-payment view built on the terminal system locale (<see cref="Locale.PosText"/>).</summary>
public static class CardChargeTexts
{
    /// <summary>
    /// Each text is a locale key plus its English fallback. Placeholders in braces ({name},
    /// {amount}, {order}) are filled by name in CardChargeSheetState.View. Translations must keep
    /// them spelled exactly so.
    /// </summary>
    public static string Title(PosText t) => t["CardChargeTitle", "Card payment"];

    public static string ViaTerminal(PosText t) =>
        t["CardChargeViaTerminal", "Card via terminal: {name}"];

    public static string Charging(PosText t) =>
        t["CardChargeCharging", "Follow the prompts on the terminal «{name}» — {amount}"];

    public static string ChargingHint(PosText t) =>
        t["CardChargeChargingHint", "Do not close the till until the terminal answers."];

    public static string Reconciling(PosText t) =>
        t["CardChargeReconciling", "Checking the payment with the terminal «{name}»…"];

    public static string Declined(PosText t) =>
        t["CardChargeDeclined", "The terminal declined the payment — the card was not charged."];

    public static string Unavailable(PosText t) =>
        t["CardChargeUnavailable", "The terminal is unavailable — the card was not charged."];

    public static string ReasonPrefix(PosText t) => t["CardChargeReasonPrefix", "Reason: "];

    public static string Retry(PosText t) => t["CardChargeRetry", "Try again"];

    public static string OtherMethod(PosText t) =>
        t["CardChargeOtherMethod", "Another payment method"];

    public static string UnknownTitle(PosText t) =>
        t["CardChargeUnknownTitle", "Payment result unknown"];

    public static string UnknownBody(PosText t) => t["CardChargeUnknownBody",
        "The terminal did not confirm the result of {amount}. Check the terminal screen or its slip: did the money go through? Your answer is recorded in the risk journal."];

    public static string ManualBody(PosText t) => t["CardChargeManualBody",
        "Enter {amount} on the terminal and check its slip: did the payment go through? Your answer is recorded in the risk journal."];

    public static string Paid(PosText t) => t["CardChargePaid", "Money went through"];
    public static string NotPaid(PosText t) => t["CardChargeNotPaid", "Not charged"];

    public static string RecoveryChecking(PosText t) => t["CardChargeRecoveryChecking",
        "An unfinished card payment ({amount}, order {order}) — checking it with the terminal…"];

    public static string RecoveryApproved(PosText t) => t["CardChargeRecoveryApproved",
        "The card was already charged {amount} for order {order}, but the sale is not recorded yet. Pay this order by card again — the payment is counted without a second charge."];

    public static string RecoveryUnknown(PosText t) => t["CardChargeRecoveryUnknown",
        "An unfinished card payment ({amount}, order {order}): the terminal does not know its result. Check the terminal or its slip."];

    public static string RecoveryDeclined(PosText t) => t["CardChargeRecoveryDeclined",
        "The unfinished card payment did not go through — the order is unpaid."];

    public static string RecoveryDismiss(PosText t) =>
        t["CardChargeRecoveryDismiss", "Sale recorded another way"];

    public static string RecoveryDismissHint(PosText t) => t["CardChargeRecoveryDismissHint",
        "To return the money to the guest, void or refund on the till PC or on the terminal."];

    /// <summary>
    /// {amount} here is the tip amount, not the charged total.
    /// </summary>
    public static string RecoveryTipIncluded(PosText t) => t["CardChargeRecoveryTipIncluded",
        "Incl. tip on the terminal: {amount} — recorded as a tip, not on the receipt."];

    public static string RecoveryTipUnknown(PosText t) => t["CardChargeRecoveryTipUnknown",
        "The guest may have added a tip on the terminal, but its amount is not known yet — it will be checked again when the payment is recorded."];

    public static string Later(PosText t) => t["CardChargeLater", "Later"];
    public static string Close(PosText t) => t["CardChargeClose", "Close"];

    public static string Reused(PosText t) => t["CardChargeReused",
        "The card was already charged for this order — recording the payment without a second charge."];

    public static string JournalWriteFailed(PosText t) => t["CardChargeJournalWriteFailed",
        "Could not save the card payment record on this till (the disk is full or read-only, " +
        "or there is no access). The card was not charged. Free up disk space or fix access, " +
        "then try again — it is the same payment."];

    public static string JournalReadFailed(PosText t) => t["CardChargeJournalReadFailed",
        "The card payment record on this till cannot be read, so a new card charge is blocked: " +
        "an unfinished payment may be stored there. Check the disk and try again, or take another payment method."];

    public static string JournalCorrupt(PosText t) => t["CardChargeJournalCorrupt",
        "The card payment record on this till is damaged — it may hold an unfinished payment. " +
        "Check the last transactions on the terminal. If there is no unfinished payment there, " +
        "set the record aside (it is kept for review) and continue."];

    public static string JournalNotConfigured(PosText t) => t["CardChargeJournalNotConfigured",
        "Card payments are not ready on this till: there is no payment record storage. " +
        "Restart the app or take another payment method."];

    public static string JournalSetAside(PosText t) =>
        t["CardChargeJournalSetAside", "Terminal checked — set aside and continue"];

    /// <summary>
    /// The fallback wording says the case goes to the risk journal, but nothing in View shows this
    /// text.
    /// </summary>
    public static string ReaderTipUnrecorded(PosText t) => t["CardChargeReaderTipUnrecorded",
        "The guest may have added a tip on the terminal, but the terminal did not report its " +
        "amount — the tip is not in the order. Check the terminal slip; the case is recorded in " +
        "the risk journal."];
}

/// <summary>Presentation-only line of the card-charge sheet. No device paths, no colours
/// in the model — the host maps these to its own controls.</summary>
/// <param name="Small">Secondary/helper line (prompts, hints) rather than body copy.</param>
/// <param name="TestId">Stable automation id for UI tests; null when not addressable.</param>
public sealed record CardChargeLine(string Text, bool Small = false, string? TestId = null);

/// <summary>An operator action on the card-charge sheet. Platform-neutral; the host maps
/// its own control activation (tap / click) to one of these.</summary>
/// <param name="Primary">Filled, primary-action styling vs. secondary.</param>
/// <param name="TestId">Stable automation id for UI tests; null when not addressable.</param>
public sealed record CardChargeButton(
    CardChargeAction Action, string Label, bool Primary, string? TestId = null);

/// <summary>Title-agnostic presentation of the card-charge sheet: heading, text lines, a busy
/// indicator, the lock that disables every control while a charge runs, and the operator
/// buttons. Automation reads these same coordinates through the UI tree: the progress
/// indicator's own <see cref="CardChargeLine.TestId"/> plus each
/// <see cref="CardChargeButton.TestId"/>.
/// <param name="Progress">Busy indicator shown (hostile-terminal wait, reconciliation).</param>
/// <param name="Locked">Controls disabled: nothing may be activated while this is true.</param>
/// <param name="ProgressTestId">Stable automation id of the progress indicator itself; null
/// when the host does not model one.</param></summary>
public sealed record CardChargeSheetView(
    string Title,
    IReadOnlyList<CardChargeLine> Lines,
    bool Progress,
    bool Locked,
    IReadOnlyList<CardChargeButton> Buttons,
    CardChargeAction? DismissAction = null,
    string? ProgressTestId = null);

/// <summary>
/// Platform-neutral card-charge sheet model: the single description every shell maintains. Pure — no UI
/// types, no device paths, no logging.
///
/// The UI tri-label (Paid / Not charged / Later) mirrors the engine's RecoveryResolution
/// three-state. Plain charge carries a small, optional unique TestId on Charging progress;
/// recovery controls are addressed by card-recovery-* ids.
/// </summary>
public static class CardChargeSheetState
{
    /// <summary>The sheet to render for <paramref name="state"/>; null when the sheet has
    /// nothing to show (<see cref="CardChargeState.Idle"/>, or <see cref="CardChargeState.Recovery"/>
    /// without an entry). What the operator can do is <see cref="CardChargeSheetView"/>'s
    /// buttons — the platform primitive is never interpreted here.</summary>
    public static CardChargeSheetView? View(CardChargeState state, PosText? text = null)
    {
        // Falls back to the English texts when the host passes no locale.
        PosText t = text ?? PosText.En;
        switch (state)
        {
            // No buttons and no DismissAction while the terminal is charging, so the host offers
            // no way out until the state changes. Only this state sets a progress test id.
            case CardChargeState.Charging c:
                return new CardChargeSheetView(
                    CardChargeTexts.Title(t),
                    new[]
                    {
                        new CardChargeLine(PosText.Fill(CardChargeTexts.Charging(t),
                            ("name", c.TerminalName), ("amount", Money(c.AmountMinor, c.Currency)))),
                        new CardChargeLine(CardChargeTexts.ChargingHint(t), Small: true),
                    },
                    Progress: true,
                    Locked: true,
                    Array.Empty<CardChargeButton>(),
                    ProgressTestId: "card-charge-progress");

            // Reconciling is locked the same way as Charging, but it has no progress test id and
            // does not show the amount.
            case CardChargeState.Reconciling r:
                return new CardChargeSheetView(
                    CardChargeTexts.Title(t),
                    new[]
                    {
                        new CardChargeLine(PosText.Fill(
                            CardChargeTexts.Reconciling(t), ("name", r.TerminalName))),
                    },
                    Progress: true,
                    Locked: true,
                    Array.Empty<CardChargeButton>());

            case CardChargeState.Declined d:
                var declinedLines = new List<CardChargeLine>
                {
                    new CardChargeLine(d.CanRetry
                        ? (d.Unavailable
                            ? CardChargeTexts.Unavailable(t)
                            : CardChargeTexts.Declined(t))
                        : CardChargeTexts.RecoveryDeclined(t)),
                };
                // The reason line is added only when the terminal gave a non-blank reason. An
                // empty or whitespace reason adds nothing.
                if (!string.IsNullOrWhiteSpace(d.Reason))
                {
                    declinedLines.Add(new CardChargeLine(
                        CardChargeTexts.ReasonPrefix(t) + d.Reason, Small: true));
                }
                var declinedButtons = d.CanRetry
                    ? (IReadOnlyList<CardChargeButton>)new[]
                    {
                        new CardChargeButton(CardChargeAction.Retry,
                            CardChargeTexts.Retry(t), Primary: true, TestId: "card-charge-retry"),
                        new CardChargeButton(CardChargeAction.OtherMethod,
                            CardChargeTexts.OtherMethod(t), Primary: false, TestId: "card-charge-other"),
                    }
                    : new[]
                    {
                        new CardChargeButton(CardChargeAction.OtherMethod,
                            CardChargeTexts.Close(t), Primary: true),
                    };
                // Dismissing a declined or unavailable sheet counts as choosing another payment
                // method.
                return new CardChargeSheetView(
                    CardChargeTexts.Title(t),
                    declinedLines,
                    Progress: false,
                    Locked: false,
                    declinedButtons,
                    DismissAction: CardChargeAction.OtherMethod);

            case CardChargeState.JournalFault f:
                // Any kind not listed here, including ReadFailed, falls through to the read-failed
                // wording. That wording tells the operator a new card charge is blocked.
                string body = f.Kind switch
                {
                    JournalFaultKind.WriteFailed => CardChargeTexts.JournalWriteFailed(t),
                    JournalFaultKind.Corrupt => CardChargeTexts.JournalCorrupt(t),
                    JournalFaultKind.NotConfigured => CardChargeTexts.JournalNotConfigured(t),
                    _ => CardChargeTexts.JournalReadFailed(t),
                };
                var faultLines = new List<CardChargeLine>
                {
                    new CardChargeLine(body, TestId: "card-journal-fault"),
                };
                // The fault detail follows the same rule as a decline reason: shown only when
                // non-blank, under the same prefix.
                if (!string.IsNullOrWhiteSpace(f.Detail))
                {
                    faultLines.Add(new CardChargeLine(
                        CardChargeTexts.ReasonPrefix(t) + f.Detail, Small: true));
                }

                // A corrupt record may still hold an unfinished card payment: after checking
                // the terminal's journal the operator may set the file aside. Write failures
                // stay retry/other (the charge never happened); read failures may clear up
                // on their own.
                var faultButtons = new List<CardChargeButton>
                {
                    new CardChargeButton(CardChargeAction.Retry,
                        CardChargeTexts.Retry(t), Primary: true, TestId: "card-journal-retry"),
                };
                if (f.Kind == JournalFaultKind.Corrupt)
                {
                    faultButtons.Add(new CardChargeButton(CardChargeAction.JournalSetAside,
                        CardChargeTexts.JournalSetAside(t), Primary: false,
                        TestId: "card-journal-set-aside"));
                }
                // Another payment method is always the last button, after Retry and the optional
                // set-aside.
                faultButtons.Add(new CardChargeButton(CardChargeAction.OtherMethod,
                    CardChargeTexts.OtherMethod(t), Primary: false, TestId: "card-journal-other"));
                // Dismissing a record fault also means another payment method, never a retry.
                return new CardChargeSheetView(
                    CardChargeTexts.Title(t),
                    faultLines,
                    Progress: false,
                    Locked: false,
                    faultButtons,
                    DismissAction: CardChargeAction.OtherMethod);

            // Unknown and Manual share the three-outcome layout without Later. Their answers go to
            // the operator actions, not the recovery ones.
            case CardChargeState.Unknown u:
                return Tri(CardChargeTexts.UnknownTitle(t),
                    PosText.Fill(CardChargeTexts.UnknownBody(t),
                        ("amount", Money(u.AmountMinor, u.Currency))),
                    recovery: false, t);

            // The manual path keeps the plain card-payment title. Only the unknown-result paths
            // use the unknown title.
            case CardChargeState.Manual m:
                return Tri(CardChargeTexts.Title(t),
                    PosText.Fill(CardChargeTexts.ManualBody(t),
                        ("amount", Money(m.AmountMinor, m.Currency))),
                    recovery: false, t);

            case CardChargeState.Recovery rv:
                // The amount and order come from the stored record of the unfinished payment, not
                // from the current order.
                PosChargeJournalEntry e = rv.Entry;
                string amount = Money(e.ChargedMinor, e.Currency);
                // The order label prefers the order number with a leading "#", so "42" shows as
                // "#42". Without a number it falls back to the raw order id, then to an empty
                // string.
                string order = e.OrderNumber != null ? "#" + e.OrderNumber : e.OrderId ?? "";
                string Filled(string s) => PosText.Fill(s, ("amount", amount), ("order", order));
                switch (rv.Stage)
                {
                    // The recovery check is locked with no buttons, like a live charge, until the
                    // terminal answers.
                    case RecoveryStage.Checking:
                        return new CardChargeSheetView(
                            CardChargeTexts.Title(t),
                            new[] { new CardChargeLine(Filled(CardChargeTexts.RecoveryChecking(t))) },
                            Progress: true,
                            Locked: true,
                            Array.Empty<CardChargeButton>());

                    case RecoveryStage.Unknown:
                        return Tri(CardChargeTexts.UnknownTitle(t),
                            Filled(CardChargeTexts.RecoveryUnknown(t)), recovery: true, t);

                    // This branch handles every stage other than Checking and Unknown, not just
                    // Approved.
                    default: // Approved
                        var approvedLines = new List<CardChargeLine>
                        {
                            new CardChargeLine(Filled(CardChargeTexts.RecoveryApproved(t))),
                        };
                        // A recorded tip wins over the unknown-tip flag. A zero or negative tip
                        // with TipUnknown false shows no tip line at all.
                        if (e.TipMinor > 0)
                        {
                            // Here {amount} is filled with the tip, not the charged total. The
                            // texts reuse the same placeholder name for both.
                            approvedLines.Add(new CardChargeLine(
                                PosText.Fill(CardChargeTexts.RecoveryTipIncluded(t),
                                    ("amount", Money(e.TipMinor, e.Currency))),
                                Small: true, TestId: "card-recovery-tip"));
                        }
                        else if (e.TipUnknown)
                        {
                            approvedLines.Add(new CardChargeLine(
                                CardChargeTexts.RecoveryTipUnknown(t),
                                Small: true, TestId: "card-recovery-tip-unknown"));
                        }
                        // The void/refund hint is always shown on the approved recovery sheet,
                        // whatever the tip lines say.
                        approvedLines.Add(new CardChargeLine(
                            CardChargeTexts.RecoveryDismissHint(t), Small: true));
                        // Close only hides the recovery sheet and is the default dismiss.
                        // Recording the sale another way is the secondary button.
                        return new CardChargeSheetView(
                            CardChargeTexts.Title(t),
                            approvedLines,
                            Progress: false,
                            Locked: false,
                            new[]
                            {
                                new CardChargeButton(CardChargeAction.RecoveryHide,
                                    CardChargeTexts.Close(t), Primary: true,
                                    TestId: "card-recovery-ok"),
                                new CardChargeButton(CardChargeAction.RecoveryDismissApproved,
                                    CardChargeTexts.RecoveryDismiss(t), Primary: false,
                                    TestId: "card-recovery-dismiss"),
                            },
                            DismissAction: CardChargeAction.RecoveryHide);
                }

            // Idle and any state not handled above produce no sheet.
            default:
                return null;
        }
    }

    /// <summary>
    /// Always divides by 100 before formatting, whatever the currency. For example, 1250 minor
    /// units becomes 12.5 and is passed to FormatPrice with the currency code.
    /// </summary>
    internal static string Money(long minor, string currency) =>
        Garvora.Orders.Logic.OrderDisplay.FormatPrice(minor / 100.0, currency);

    /// <summary>Body + the operator outcomes (Paid / Not charged); the recovery wording
    /// adds Later on the same buttons.</summary>
    static CardChargeSheetView Tri(string title, string body, bool recovery, PosText t)
    {
        // Both variants share the card-operator-paid and card-operator-not-paid ids. Automation
        // tells them apart only by the action behind each button.
        var buttons = new List<CardChargeButton>
        {
            new CardChargeButton(recovery ? CardChargeAction.RecoveryPaid : CardChargeAction.OperatorPaid,
                CardChargeTexts.Paid(t), Primary: true, TestId: "card-operator-paid"),
            new CardChargeButton(recovery ? CardChargeAction.RecoveryNotPaid : CardChargeAction.OperatorNotPaid,
                CardChargeTexts.NotPaid(t), Primary: false, TestId: "card-operator-not-paid"),
        };
        // Only the recovery variant can be put off with Later. A live unknown or manual result
        // must be answered Paid or Not charged.
        if (recovery)
        {
            buttons.Add(new CardChargeButton(CardChargeAction.RecoveryHide,
                CardChargeTexts.Later(t), Primary: false, TestId: "card-recovery-later"));
        }
        return new CardChargeSheetView(
            title,
            new[] { new CardChargeLine(body) },
            Progress: false,
            Locked: true,
            buttons);
    }
}
