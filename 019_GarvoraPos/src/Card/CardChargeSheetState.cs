using Garvora.Orders.Logic;
using Garvora.Scan;

namespace Garvora.Pos.Card;

/// <summary>One rendered line in the card-charge sheet.</summary>
/// <param name="Hint">True for quieter follow-up lines under the headline (hints, reasons).</param>
/// <param name="TestId">Optional stable test/automation id for scenario capture.</param>
public sealed record CardChargeLine(string Text, bool Hint, string? TestId = null);

/// <summary>One button in the card-charge sheet; <paramref name="Primary"/> renders accented.</summary>
/// <param name="TestId">Optional stable test/automation id for scenario capture.</param>
public sealed record CardChargeButton(CardChargeAction Action, string Label, bool Primary, string? TestId = null);

/// <summary>
/// The whole sheet as data — title, lines, optional progress bar, buttons — one value per
/// <see cref="CardChargeState"/> kind. It never builds UI: the UI layer renders this literally
/// (rows for lines, a progress bar for <see cref="Progress"/>, buttons hit-testable by their
/// <see cref="CardChargeAction"/>), so the wording/locking can be tested here instead of on screen.
/// </summary>
/// <param name="Title">The sheet header.</param>
/// <param name="Locked">True while the X/close control is disabled (waits and operator-backed
/// questions).</param>
/// <param name="DismissAction">The action invoked when a card-charge result card's X/close control
/// is used. Null keeps the operator-bound card-charge card (close disabled while locked).</param>
/// <param name="ProgressTestId">Optional stable test/automation id for the progress bar.</param>
public sealed record CardChargeSheetView(
    string Title,
    IReadOnlyList<CardChargeLine> Lines,
    bool Progress,
    bool Locked,
    IReadOnlyList<CardChargeButton> Buttons,
    CardChargeAction? DismissAction = null,
    string? ProgressTestId = null);

/// <summary>
/// Computes the sheet from a state. A retryable decline offers Retry or another method; a final
/// decline only closes. Unknown, manual and recovery-unknown outcomes are loud stops: the operator's
/// own knowledge decides (Paid/NotPaid cards) and nothing auto-reconciles.
/// </summary>
public static class CardChargeSheetState
{
    /// <summary>The sheet for <paramref name="state"/> (null = nothing to show).</summary>
    public static CardChargeSheetView? View(CardChargeState state, PosText? text = null)
    {
        var t = text ?? PosText.En;
        switch (state)
        {
            case CardChargeState.Charging c:
                // The charging sheet is locked with no buttons; the operator cannot cancel from
                // here while the terminal works.
                return new CardChargeSheetView(
                    CardChargeTexts.Title(t),
                    new[]
                    {
                        new CardChargeLine(
                            PosText.Fill(CardChargeTexts.Charging(t), ("name", c.TerminalName), ("amount", Money(c.AmountMinor, c.Currency))),
                            Hint: false),
                        new CardChargeLine(CardChargeTexts.ChargingHint(t), Hint: true)
                    },
                    Progress: true,
                    Locked: true,
                    Buttons: Array.Empty<CardChargeButton>(),
                    ProgressTestId: "card-charge-progress");

            case CardChargeState.Reconciling r:
                return new CardChargeSheetView(
                    CardChargeTexts.Title(t),
                    new[] { new CardChargeLine(PosText.Fill(CardChargeTexts.Reconciling(t), ("name", r.TerminalName)), Hint: false) },
                    Progress: true,
                    Locked: true,
                    Buttons: Array.Empty<CardChargeButton>());

            case CardChargeState.Declined d:
                // A non-retryable decline always shows the recovery wording, even when the
                // terminal was also unavailable; availability only picks the text for retryable
                // declines.
                var declinedLines = new List<CardChargeLine> { new(
                    !d.CanRetry ? CardChargeTexts.RecoveryDeclined(t)
                                : d.Unavailable ? CardChargeTexts.Unavailable(t)
                                                : CardChargeTexts.Declined(t),
                    Hint: false) };
                // A blank or whitespace reason adds no hint line instead of a bare prefix.
                if (!string.IsNullOrWhiteSpace(d.Reason))
                    declinedLines.Add(new CardChargeLine(CardChargeTexts.ReasonPrefix(t) + d.Reason, Hint: true));
                return new CardChargeSheetView(
                    CardChargeTexts.Title(t),
                    declinedLines,
                    Progress: false,
                    Locked: false,
                    Buttons: d.CanRetry
                        ? new[]
                        {
                            new CardChargeButton(CardChargeAction.Retry, CardChargeTexts.Retry(t), Primary: true, TestId: "card-charge-retry"),
                            new CardChargeButton(CardChargeAction.OtherMethod, CardChargeTexts.OtherMethod(t), false, "card-charge-other")
                        }
                        : new[]
                        {
                            new CardChargeButton(CardChargeAction.OtherMethod, CardChargeTexts.Close(t), Primary: true)
                        },
                    DismissAction: CardChargeAction.OtherMethod);

            case CardChargeState.Unknown u:
                return OperatorBacked(
                    CardChargeTexts.UnknownTitle(t),
                    PosText.Fill(CardChargeTexts.UnknownBody(t), ("amount", Money(u.AmountMinor, u.Currency))),
                    recovery: false, t);

            case CardChargeState.Manual m:
                // Manual path: straight to the operator question, as if a charge had failed.
                return OperatorBacked(
                    CardChargeTexts.Title(t),
                    PosText.Fill(CardChargeTexts.ManualBody(t), ("amount", Money(m.AmountMinor, m.Currency))),
                    recovery: false, t);

            case CardChargeState.Recovery r:
                var e = r.Entry;
                // Checking → neutral wait, Unknown → operator-backed question, Approved → an
                // informational note (with the tip when known) that the operator hides or dismisses.
                var (amount, order) = (Money(e.ChargedMinor, e.Currency),
                                        e.OrderNumber is { } number ? "#" + number : e.OrderId ?? "");
                // Both placeholders are filled on every recovery text; a text that omits one just
                // ignores it.
                string Recovery(string s) => PosText.Fill(s, ("amount", amount), ("order", order));
                switch (r.Stage)
                {
                    case RecoveryStage.Checking:
                        return new CardChargeSheetView(
                            CardChargeTexts.Title(t),
                            new[] { new CardChargeLine(Recovery(CardChargeTexts.RecoveryChecking(t)), Hint: false) },
                            Progress: true, Locked: true, Buttons: Array.Empty<CardChargeButton>());
                    case RecoveryStage.Unknown:
                        return OperatorBacked(CardChargeTexts.UnknownTitle(t), Recovery(CardChargeTexts.RecoveryUnknown(t)), recovery: true, t);
                    // Any stage not matched above falls through to the approved note.
                    default: // RecoveryStage.Approved
                        var lines = new List<CardChargeLine> { new(Recovery(CardChargeTexts.RecoveryApproved(t)), Hint: false) };
                        // A known positive tip wins over the unknown flag; with no tip and no
                        // flag, no tip line is added.
                        if (e.TipMinor > 0)
                            lines.Add(new CardChargeLine(PosText.Fill(CardChargeTexts.RecoveryTipIncluded(t), ("amount", Money(e.TipMinor, e.Currency))), Hint: true, TestId: "card-recovery-tip"));
                        else if (e.TipUnknown)
                            lines.Add(new CardChargeLine(CardChargeTexts.RecoveryTipUnknown(t), Hint: true, TestId: "card-recovery-tip-unknown"));
                        lines.Add(new CardChargeLine(CardChargeTexts.RecoveryDismissHint(t), Hint: true));
                        return new CardChargeSheetView(
                            CardChargeTexts.Title(t),
                            lines,
                            Progress: false,
                            Locked: false,
                            Buttons: new[]
                            {
                                new CardChargeButton(CardChargeAction.RecoveryHide, CardChargeTexts.Close(t), Primary: true, TestId: "card-recovery-ok"),
                                new CardChargeButton(CardChargeAction.RecoveryDismissApproved, CardChargeTexts.RecoveryDismiss(t), false, "card-recovery-dismiss")
                            },
                            DismissAction: CardChargeAction.RecoveryHide);
                }

            default:
                // States not handled here yield no sheet, so the caller shows nothing.
                return null;
        }
    }

    /// <summary>
    /// Minor units are divided by 100, so 1250 shows as 12.50; currencies with another minor-unit
    /// scale would be shown on the same two-decimal basis.
    /// </summary>
    internal static string Money(long minor, string? currency) =>
        Garvora.Orders.Logic.OrderDisplay.FormatPrice(minor / 100.0, currency);

    /// <summary>
    /// The operator-backed note — Paid / Not paid buttons (mapping to <see cref="CardChargeAction"/>
    /// Paid/NotPaid, or the Recovery pair). Locked: the close control is disabled — only a button
    /// resolves it.
    /// </summary>
    private static CardChargeSheetView OperatorBacked(string title, string body, bool recovery, PosText t)
    {
        // The recovery flag only swaps the action ids; labels and test ids stay the same so
        // screens look identical for both paths.
        var buttons = new List<CardChargeButton>
        {
            new(recovery ? CardChargeAction.RecoveryPaid : CardChargeAction.Paid, CardChargeTexts.Paid(t), Primary: true, TestId: "card-operator-paid"),
            new(recovery ? CardChargeAction.RecoveryNotPaid : CardChargeAction.NotPaid, CardChargeTexts.NotPaid(t), Primary: false, TestId: "card-operator-not-paid")
        };
        // "Later" decides neither way; the recovery question stays open.
        if (recovery)
            buttons.Add(new CardChargeButton(CardChargeAction.RecoveryHide, CardChargeTexts.Later(t), Primary: false, TestId: "card-recovery-later"));

        // No dismiss action is set and the sheet is locked, so the close control stays disabled
        // until a button is chosen.
        return new(
            title,
            new[] { new CardChargeLine(body, Hint: false) },
            Progress: false,
            Locked: true,
            Buttons: buttons);
    }
}
