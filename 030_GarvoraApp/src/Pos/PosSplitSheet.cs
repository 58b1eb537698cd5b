/*
 * Pays one part of a sent order while the order stays open, either by guest or as one of N equal
 * parts. The controller first quotes a part. Only a Ready quote is kept, and it shows cash and
 * card buttons; any other kind of quote becomes a note. Paying takes the tender under a fresh part
 * id and then records the part with the controller. Both quotes are then cleared, so the next part
 * must be quoted again. "Pay the rest" checks out the whole order and opens the pay page.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// One part of the saved bill paid on its own, the order staying open for the rest: <c>splitBill</c> pays a guest's
/// part (<see cref="PosSplitBill.Guests"/>, <see cref="PosOrderController.GuestPartQuoteAsync"/>/
/// <see cref="PosOrderController.PayGuestPartAsync"/>), <c>equalSplit</c> one of N equal parts
/// (<see cref="PosOrderController.EqualPartQuoteAsync"/>/<see cref="PosOrderController.PayEqualPartAsync"/>), in cash
/// or by card on the terminal. A part that is the whole remainder is paid on the pay page.
/// </summary>
internal sealed class PosSplitSheet : PosPage
{
    /// <summary>
    /// Fixed at construction: true shows the equal-parts controls, false the per-guest ones.
    /// </summary>
    private readonly bool _equal;
    private readonly EqualSplitTexts _t;
    private readonly TextBox _parts = new() { MinWidth = 60, Margin = new Thickness(4), Text = EqualSplit.MinParts.ToString() };
    /// <summary>
    /// The guest number last quoted, used for its check mark and as the label of the pay row.
    /// </summary>
    private int _guest;
    private GuestPartQuote.Ready? _guestPart;
    private EqualPartQuote.Ready? _equalPart;
    private string? _note;

    public PosSplitSheet(PosMode till, bool equal) : base(till)
    {
        _equal = equal;
        _t = EqualSplitTexts.ForLocale(till.Lang);
        Draw();
    }

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var page = PosViews.Column(PosViews.Text(_t.Title));
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        // With no target order, or in draft mode with unsent lines, only the unsent notice is
        // shown; the pay-rest button is still added below.
        if (t.TargetOrder is not { } order || t.DraftMode && t.Lines.Count > 0) page.Children.Add(PosViews.Text(_t.Unsent));
        else if (_equal)
        {
            page.Children.Add(PosViews.Row([PosViews.Text(_t.Parts), _parts, PosViews.Button(_t.PerPart, () => QuoteEqualAsync(order), Till)]));
            if (_equalPart is { } part)
                page.Children.Add(Pay(PartOf(part.Share), part.Plan.Total, method => PayEqualAsync(order, part, method)));
        }
        else
        {
            var guests = PosSplitBill.Guests(t);
            if (guests.Count == 0) page.Children.Add(PosViews.Text(PosSplitBillTexts.ForLocale(Till.Lang).NoGuests));
            page.Children.Add(PosViews.Row(guests.Select(g => (UIElement)PosViews.Button(
                $"{(_guest == g.GuestNo ? "✓ " : "")}#{g.GuestNo}  {Till.Price(g.Total)}", () => QuoteGuestAsync(order, g.GuestNo), Till))));
            if (_guestPart is { } part)
                page.Children.Add(Pay($"#{_guest}", part.Plan.Total, method => PayGuestAsync(order, part, method)));
        }
        page.Children.Add(PosViews.Button(_t.PayRest, async () =>
        {
            await Till.Checkout.CheckoutAsync();
            Till.Show(new PosPayPage(Till));
        }, Till));
        return page;
    }

    private string PartOf(EqualSplit.Share s) =>
        _t.PartOf.Replace("{n}", (s.Index + 1).ToString()).Replace("{total}", s.Parts.ToString());

    /// <summary>
    /// Builds the part's pay row; the callback receives "cash" or "card".
    /// </summary>
    private UIElement Pay(string label, double total, Func<string, Task> pay) => PosViews.Row([
        PosViews.Text($"{label}: {_t.PartLine} {Till.Price(total)}"),
        PosViews.Button(_t.Cash, () => pay("cash"), Till),
        PosViews.Button(_t.Card, () => pay("card"), Till),
    ]);

    private async Task QuoteGuestAsync(Garvora.Core.Models.OrderSummary order, int guest)
    {
        _guest = guest;
        var quote = await Till.Controller.GuestPartQuoteAsync(order, guest);
        // Any quote that is not Ready clears the kept part, so the pay row disappears; a Ready
        // quote leaves no note.
        _guestPart = quote as GuestPartQuote.Ready;
        _note = quote switch
        {
            GuestPartQuote.Empty => _t.Paid,
            GuestPartQuote.WholeRemainder => _t.LastPartHint,
            GuestPartQuote.Blocked => _t.Blocked,
            GuestPartQuote.Refused r => r.Text,
            _ => null,
        };
        Draw();
    }

    private async Task QuoteEqualAsync(Garvora.Core.Models.OrderSummary order)
    {
        // Unparsable text in the parts box falls back to EqualSplit.MinParts, so "abc" asks for
        // the minimum number of parts.
        var quote = await Till.Controller.EqualPartQuoteAsync(order, int.TryParse(_parts.Text, out var n) ? n : EqualSplit.MinParts, _t.PartLine);
        _equalPart = quote as EqualPartQuote.Ready;
        _note = quote switch
        {
            EqualPartQuote.Nothing => _t.Paid,
            EqualPartQuote.WholeRemainder => _t.LastPartHint,
            EqualPartQuote.Blocked => _t.Blocked,
            EqualPartQuote.Refused r => r.Text,
            _ => null,
        };
        Draw();
    }

    private Task PayGuestAsync(Garvora.Core.Models.OrderSummary order, GuestPartQuote.Ready part, string method) =>
        PayAsync(part.Plan.Total, method, (partId, shift, terminal) => Till.Controller.PayGuestPartAsync(order, part, method, partId,
            shift, Till.Me.Sub, Till.Ports.Audit(), terminal));

    private Task PayEqualAsync(Garvora.Core.Models.OrderSummary order, EqualPartQuote.Ready part, string method) =>
        PayAsync(part.Plan.Total, method, (partId, shift, terminal) => Till.Controller.PayEqualPartAsync(order, part, method, partId,
            shift, Till.Me.Sub, Till.Ports.Audit(), terminal));

    /// <summary>The part's tender taken (a card charged on the terminal), then the part paid on the order under its
    /// own id; the sheet then offers the next part.</summary>
    private async Task PayAsync(double total, string method, Func<string, string, System.Text.Json.Nodes.JsonObject?, Task<GuestPartOutcome>> pay)
    {
        if (Till.OpenShift.Value is not { } shift)
        {
            _note = "Open a shift first (Shift page).";
            Draw();
            return;
        }
        // "p" plus the first 10 hex digits of a GUID gives an 11-character id, used both for the
        // terminal charge and for the recorded part.
        var partId = "p" + Guid.NewGuid().ToString("N")[..10];
        var (terminal, refusal) = await Till.TenderAsync(method, total, partId);
        // A switch binds tighter than ??, so pay runs only when the tender was not refused; a
        // refusal becomes the note and nothing is recorded.
        _note = refusal ?? await pay(partId, shift.Id, terminal) switch
        {
            GuestPartOutcome.Done done => $"{_t.Paid}: {Till.Price(done.Plan.Total)}",
            GuestPartOutcome.WriteFailed => _t.Offline,
            _ => null,
        };
        // Both quotes are cleared whatever the outcome, so another payment needs a fresh quote.
        _guestPart = null;
        _equalPart = null;
        Draw();
    }
}
