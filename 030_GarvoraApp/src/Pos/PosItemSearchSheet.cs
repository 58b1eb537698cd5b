/*
 * Searches the ticket's loaded menu and lists the hits in one of two modes set by the constructor
 * flag. In price-check mode each hit is a line of text with its price and stop-list mark; in
 * item-info mode each hit is a button whose CardAsync fetches that item's stored card. Find
 * replaces the hits and clears any card shown, and a card's text appears below the list until the
 * next search.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Hall;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// The menu searched by code or name (<see cref="PosPcCommands.PriceLookup"/>): the price check shows each hit's
/// price (and whether it is stopped) without adding anything; the item info opens a hit's catalog card
/// (<see cref="Garvora.Pos.Controller.PosOrderController.ItemCardAsync"/>).
/// </summary>
internal sealed class PosItemSearchSheet : PosPage
{
    private readonly bool _card;
    private readonly TextBox _query = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly PosPcCommandTexts _texts = new();
    private PosPcCommands.PriceHits? _hits;
    private string? _shown;

    public PosItemSearchSheet(PosMode till, bool card) : base(till)
    {
        _card = card;
        Draw();
    }

    protected override UIElement Render()
    {
        var sheet = PosViews.Column(PosViews.Text(_card ? _texts.ItemInfo : _texts.PriceTitle),
            PosViews.Row([_query, PosViews.Button(_texts.PriceFind, () =>
            {
                // The lookup runs over the categories already on the ticket, not a fresh menu, and
                // a new search drops the card shown before.
                _hits = PosPcCommands.PriceLookup(Till.Controller.Taking.Value.Categories, _query.Text);
                _shown = null;
                Draw();
            })]));
        if (_hits is { } hits)
        {
            // An empty result repeats the query, trimmed, in the not-found text.
            if (hits.Items.Count == 0) sheet.Children.Add(PosViews.Text(_texts.PriceNotFound.Replace("{q}", _query.Text.Trim())));
            foreach (var item in hits.Items)
                sheet.Children.Add(_card
                    ? PosViews.Button(item.Name, () => CardAsync(item), Till)
                    : PosViews.Text($"{item.Name}  {_texts.PriceLabel} {item.Price:0.00}" + (item.Stoplist ? "  — " + _texts.PriceStopped : "")));
            // When More is set the list was cut short, and the message states how many hits are
            // listed.
            if (hits.More) sheet.Children.Add(PosViews.Text(_texts.PriceMore.Replace("{n}", $"{hits.Items.Count}")));
            // The price check ends by noting that nothing was added to the ticket.
            if (!_card) sheet.Children.Add(PosViews.Text(_texts.PriceNotAdded));
        }
        if (_shown is not null) sheet.Children.Add(PosViews.Text(_shown));
        sheet.Children.Add(PosViews.Button(_card ? _texts.ItemInfoCancel : _texts.PriceClose, () => Till.Show(new PosTakingPage(Till))));
        return sheet;
    }

    /// <summary>The item's card: its name, price and the card's own fields as stored.</summary>
    private async Task CardAsync(CdnMenuItem item)
    {
        var card = await Till.Controller.ItemCardAsync(item.Id);
        // Only scalar JSON values are printed as key and value; nested objects and arrays in the
        // card are left out.
        _shown = card is null
            ? $"{item.Name}: no item card is stored."
            : $"{item.Name}  {item.Price:0.00}\n" + string.Join("\n", card.Where(p => p.Value is JsonValue).Select(p => $"{p.Key}: {p.Value}"));
        Draw();
    }
}
