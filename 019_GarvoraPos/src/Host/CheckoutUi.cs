using Garvora.Core.Models;
using Garvora.Pos.Card;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Host;

/// <summary>
/// Everything the checkout sheet shows and every bit of what it remembers between
/// frames, in one value. Open while money is changing hands: in between there is
/// nothing to show.
/// </summary>
public sealed record CheckoutUi
{
    /// <summary>The sheet's establishing state: what the cart's pay button hands it.</summary>
    public PayingState? Paying { get; init; }

    /// <summary>
    /// Defaults to an empty state, so it is never null even before a gift card is used.
    /// </summary>
    public GiftCardUiState GiftCard { get; init; } = new();

    /// <summary>The customer's debt and their limit.</summary>
    public DebtUiState Debt { get; init; } = new();

    /// <summary>The corporate bill and the list of accounts to pick from.</summary>
    public CorporateUiState Corporate { get; init; } = new();

    /// <summary>Does the cash register declare cash and card separately? Null until
    /// the device is known.</summary>
    public bool? FiscalDevice { get; init; }

    /// <summary>
    /// Null until taking starts. Together with Paying it decides Open, so a result screen stays
    /// open after Paying is cleared.
    /// </summary>
    public PaymentProgress? Progress { get; init; }

    /// <summary>What was tendered, kept for the receipt: the sheet is closed by then.</summary>
    public string ResultCurrency { get; init; } = "";
    /// <summary>
    /// Null when no cash was tendered, which keeps ResultChange at 0.
    /// </summary>
    public double? ResultCashReceived { get; init; }

    /// <summary>Points and store credit already paid off the chit, kept for the
    /// receipt.</summary>
    public PaidPaperExtras? ResultPaper { get; init; }

    public bool ResultOffline { get; init; }

    /// <summary>A drill: the success screen says so, and no printer is asked.</summary>
    public bool ResultTraining { get; init; }

    /// <summary>
    /// Change is nonzero only once Progress is Done with method "cash" and a tendered amount is
    /// kept. It is resolved against the Done total rather than the order, so a card sale, an
    /// unfinished payment or a missing tender all give 0.
    /// </summary>
    public double ResultChange => Progress is PaymentProgress.Done done && done.Method == "cash" && ResultCashReceived is double received
        ? CashTender.Resolve(received, done.Total).Change
        : 0;

    /// <summary>Bumps once per establishment, so Render does not rebuild a sheet it
    /// is already on.</summary>
    public int SheetKey { get; init; }

    /// <summary>The card terminal's state while one transaction is running; null
    /// otherwise.</summary>
    public TerminalInfo? Terminal { get; init; }

    /// <summary>A card sale whose fiscal register close is still pending; null
    /// everywhere else.</summary>
    public FiscalFirstPending? FiscalFirst { get; init; }

    /// <summary>Tendered on a card sale whose fiscal register close is pending;
    /// null everywhere else.</summary>
    public double? FiscalFirstCashReceived { get; init; }

    /// <summary>While a fiscal-first close is under way.</summary>
    public bool FiscalFirstBusy { get; init; }

    /// <summary>Open while money is changing hands (establishing, taking, or
    /// showing the result): in between there is nothing to render.</summary>
    public bool Open => Paying is not null || Progress is not null;
}
