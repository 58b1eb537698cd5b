/*
 * Lists the location's open folios and, depending on the command it was opened for, either charges
 * the current ticket to the picked folio or manages a bar tab's card hold. The constructor draws a
 * loading state and starts LoadAsync without awaiting it. The load fills _folios and, for a tab,
 * preselects the folio the ticket already points at. Render has three states: folios not yet
 * loaded, no tab chosen (folio buttons), or a tab chosen (Hold). Every hold or settle answer goes
 * through NoteAsync, which stores the message and the updated tab, rechecks the terminal, and then
 * either redraws or reloads the folios.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Hotel;

namespace Garvora.App.Pos;

/// <summary>
/// The folio picker of the hotel commands over the location's open folios (<see cref="FolioRepository.ReadAsync"/>):
/// for <c>roomCharge</c> the picked folio takes the ticket as its room charge; for <c>barPreauth</c> the ticket's tab
/// (or the one picked) opens its card-hold sheet (<see cref="BarPreauthTexts"/>): hold an amount, check a hold whose
/// answer was lost, release it, or settle the tab by card out of the hold.
/// </summary>
internal sealed class PosFolioSheet : PosPage
{
    /// <summary>
    /// Fixed at construction; selects whether PickAsync charges the room or opens the hold sheet,
    /// and whether LoadAsync preselects a tab.
    /// </summary>
    private readonly bool _roomCharge;
    /// <summary>
    /// Texts follow the location's language, and fall back to "en" when the till has no location or
    /// no language.
    /// </summary>
    private readonly BarPreauthTexts _t;
    private readonly TextBox _amount = new() { MinWidth = 100, Margin = new Thickness(4) };
    /// <summary>
    /// Null means the folios are not read yet, and Render shows the loading text until this is set.
    /// </summary>
    private IReadOnlyList<PosFolio>? _folios;
    /// <summary>
    /// The folio whose hold sheet is open; null shows the folio list instead.
    /// </summary>
    private PosFolio? _tab;
    /// <summary>
    /// The last answer shown above the sheet. Once it is set, LoadAsync no longer preselects the
    /// ticket's tab, so a reload after settling stays on the list.
    /// </summary>
    private string? _note;

    public PosFolioSheet(PosMode till, bool roomCharge) : base(till)
    {
        _roomCharge = roomCharge;
        _t = BarPreauthTexts.ForLocale(till.TillLocation?.Language ?? "en");
        Draw();
        // The task is discarded; LoadAsync catches its own failures and flashes them.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _folios = await Till.OpenFoliosAsync();
            // Preselects only in the tab flow, only before any note, and only when the ticket
            // carries a folio id. FirstOrDefault leaves _tab null when that folio is not among the
            // open ones, so the list shows instead.
            if (!_roomCharge && _note is null && Till.Controller.Taking.Value.FolioId is { } tabId) _tab = _folios.FirstOrDefault(f => f.Id == tabId);
        }
        catch (Exception ex) { Till.Ports.Flash(ex.Message); }
        // Redraws whether or not the read succeeded.
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column();
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        // Folio buttons fall back from Label to RoomId to Id, so every folio gets a caption.
        if (_folios is null) page.Children.Add(PosViews.Text("Loading the folios…"));
        else if (_tab is null) page.Children.Add(PosViews.Row(_folios.Select(f => (UIElement)PosViews.Button(
            f.Label ?? f.RoomId ?? f.Id, () => PickAsync(f), Till))));
        else page.Children.Add(Hold(_tab));
        // Close shows in every state and returns to the taking page without writing anything.
        page.Children.Add(PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    private async Task PickAsync(PosFolio folio)
    {
        // In the tab flow, picking only opens the tab's hold sheet; nothing is sent.
        if (!_roomCharge)
        {
            _tab = folio;
            Draw();
            return;
        }
        // ChargeRoomAsync returns an error text or null. Null leaves for the taking page. A text
        // stays here as the note, with the folio list still shown.
        if (await Till.ChargeRoomAsync(folio) is { } error)
        {
            _note = error;
            Draw();
        }
        else Till.Show(new PosTakingPage(Till));
    }

    /// <summary>The tab's card hold: the active one with release and settle, else the amount to hold.</summary>
    private UIElement Hold(PosFolio tab)
    {
        // The title uses the tab's label, or its id when it has none.
        var sheet = PosViews.Column(PosViews.Text($"{_t.Title}: {tab.Label ?? tab.Id}"));
        // An active terminal hold takes precedence: the sheet offers release and settle and
        // returns early, so the amount field never shows alongside a hold.
        if (BarPreauth.ActiveTerminalHold(tab) is { } hold)
        {
            // AmountMinor is divided by 100 for Money; for example, 2550 is passed as 25.5 with
            // the hold's currency. The template's amount and card placeholders are filled in two
            // passes.
            sheet.Children.Add(PosViews.Text(BarPreauthTexts.Fill(BarPreauthTexts.Fill(_t.ActiveHold, "amount",
                RoomChargeSlipPaper.Money(hold.AmountMinor / 100d, hold.Currency)), "card", BarPreauth.CardLabel(hold))));
            // The stale line only adds a warning, judged against the current UTC time; release and
            // settle stay available.
            if (BarPreauth.HoldIsStale(hold, DateTimeOffset.UtcNow)) sheet.Children.Add(PosViews.Text(_t.Stale));
            sheet.Children.Add(PosViews.Row([
                PosViews.Button(_t.Release, async () =>
                {
                    // The message is the released text; otherwise the unsupported text; otherwise
                    // the failure text with the error appended.
                    var (released, error, unsupported) = await Till.ReleaseHoldAsync(tab, hold);
                    // On success, UpsertHold marks this hold voided in the till's copy of the tab,
                    // so the redraw no longer finds an active hold and shows the form for a new
                    // one. On failure the tab passes unchanged.
                    await NoteAsync(released ? _t.Released : unsupported ? _t.Unsupported : _t.ReleaseFailed + " " + error,
                        released ? tab with { Holds = BarPreauth.UpsertHold(tab.HoldList, hold with { Status = "voided" }) } : tab);
                }, Till),
                PosViews.Button("Settle by card", async () =>
                {
                    var settled = await Till.SettleByCardAsync(tab);
                    // Done with a Captured result shows the captured amount, and Done without one
                    // shows the released text. Capture failures are told apart by the capture's
                    // kind, and anything else is a save failure. Only Done passes a null tab,
                    // which makes NoteAsync reload the folios.
                    await NoteAsync(settled.Status switch
                    {
                        FolioSettleStatus.Done when settled.Capture is CaptureHoldResult.Captured c =>
                            BarPreauthTexts.Fill(_t.SettleCaptured, "amount", RoomChargeSlipPaper.Money(c.AmountMinor / 100d, hold.Currency)),
                        FolioSettleStatus.Done => _t.SettleReleased,
                        FolioSettleStatus.Exceeds => _t.SettleExceeds,
                        FolioSettleStatus.CaptureFailed when settled.Capture is CaptureHoldResult.Unavailable => _t.SettleCaptureUnavailable,
                        FolioSettleStatus.CaptureFailed when settled.Capture is CaptureHoldResult.Unknown => _t.SettleCaptureUnknown,
                        FolioSettleStatus.CaptureFailed => _t.SettleCaptureRefused,
                        _ => _t.SaveFailed,
                    }, settled.Status == FolioSettleStatus.Done ? null : tab);
                }, Till),
            ]));
            return sheet;
        }
        // A pending hold in the journal for this location whose folio is this tab marks a request
        // whose answer was lost. The amount field then hides, and the button checks again instead
        // of placing a new hold.
        var lost = BarPreauth.ReadPendingHold(Till.HoldJournal, Till.LocationId) is { } p && p.FolioId == tab.Id;
        sheet.Children.Add(PosViews.Text(lost ? _t.PendingFound : _t.Intro));
        if (!lost) sheet.Children.Add(PosViews.Row([PosViews.Text(_t.AmountLabel), _amount]));
        // One HoldCardAsync call serves both placing and checking again. The button is enabled
        // only while TerminalReady is true.
        sheet.Children.Add(PosViews.Button(lost ? _t.CheckAgain : _t.Place, async () =>
        {
            // The amount goes over as raw text; HoldCardAsync receives it unparsed.
            var placed = await Till.HoldCardAsync(tab, _amount.Text);
            // Each result kind has its own text. A journal failure appends its error, and
            // unmatched kinds fall back to Unknown. Only Held upserts the new hold into the tab's
            // copy, so the next draw shows it as active.
            await NoteAsync(placed switch
            {
                PlaceHoldResult.Held h => BarPreauthTexts.Fill(BarPreauthTexts.Fill(_t.Held, "amount",
                    RoomChargeSlipPaper.Money(h.Hold.AmountMinor / 100d, h.Hold.Currency)), "card", BarPreauth.CardLabel(h.Hold)),
                PlaceHoldResult.Declined => _t.Declined,
                PlaceHoldResult.Unsupported => _t.Unsupported,
                PlaceHoldResult.Unknown => _t.Unknown,
                PlaceHoldResult.JournalFailed j => _t.SaveFailed + " " + j.Error,
                _ => _t.Unknown,
            }, placed is PlaceHoldResult.Held held ? tab with { Holds = BarPreauth.UpsertHold(tab.HoldList, held.Hold) } : tab);
        }, Till, Till.TerminalReady.Value));
        return sheet;
    }

    /// <summary>The answer shown over the tab as the till now knows it (the folio on storage follows once applied);
    /// a settled tab goes back to the folios.</summary>
    private async Task NoteAsync(string note, PosFolio? tab)
    {
        // Both fields are stored first; the terminal check then runs before any redraw.
        _note = note;
        _tab = tab;
        await Till.CheckTerminalAsync();
        // A null tab means the tab was settled: the folios are read again, which also redraws.
        // Because _note is now set, the reload does not reopen the ticket's tab.
        if (tab is null) await LoadAsync();
        else Draw();
    }
}
