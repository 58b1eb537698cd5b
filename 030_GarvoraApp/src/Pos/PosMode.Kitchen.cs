using System.Globalization;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Device;
using Garvora.Orders.Bill;
using Garvora.Orders.Data;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Service.KitchenPause;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// The till's kitchen side for the commands of batch C: the owner's kitchen setup (its KDS stations and station
/// printers, <see cref="PosKitchenSetup"/>) that rush and the kitchen reprint read, the location's order-intake
/// pause on the staff backend (<see cref="KitchenPauseClient"/>), the write-off, the stop list, the order number called
/// on the pickup board, the venue's last callers and the call an order came from, and the bill printed as a precheck.
/// </summary>
internal sealed partial class PosMode
{
    /// <summary>The owner's kitchen setup as last read; none until it is read.</summary>
    public StateCell<PosKitchenSetup> KitchenSetup { get; } = new(PosKitchenSetup.None);

    /// <summary>The order-intake pause of the location's delivery channels; null until the kitchen is composed.</summary>
    public KitchenPauseClient? KitchenPause { get; private set; }

    /// <summary>The ticket's items written off the stock (<see cref="PosWriteoff"/>); null until the kitchen is composed.</summary>
    public PosWriteoffClient? Writeoffs { get; private set; }

    /// <summary>An item stopped or returned on the location's menu (the stop list's signal on storage).</summary>
    public PosItemStopWriter? StopList { get; private set; }

    /// <summary>The call center's journal of the venue's calls (<see cref="LastCallerClient"/>); null until composed.</summary>
    public LastCallerClient? LastCaller { get; private set; }

    /// <summary>True once the call journal refused this staff session (403/404).</summary>
    public StateCell<bool> CallerJournalRefused { get; } = new(false);

    /// <summary>A frame sent on the till's cloud socket (an order number called on the pickup board); false while it is
    /// not connected.</summary>
    public Func<string, CancellationToken, Task<bool>> SendFrame { get; private set; } = (_, _) => Task.FromResult(false);

    /// <summary>Joins the kitchen pause, the write-off and the call journal to the staff backend, the stop list to
    /// storage, the order number's call to the cloud socket, follows the ticket for the call it came from, and reads the owner's kitchen setup from
    /// storage.</summary>
    private void ComposeKitchen(IS3Storing storage, ISessionProviding sessions, StaffApi staff,
        Func<string, CancellationToken, Task<bool>> sendFrame)
    {
        SendFrame = sendFrame;
        LastCaller = LastCallerClient.Of(staff, storage, sessions);
        Controller.Taking.Changed += OnCallerTicket;
        KitchenPause = KitchenPauseClient.Of(staff);
        Writeoffs = new PosWriteoffClient(MoneyApi.Of(staff));
        StopList = new PosItemStopWriter(storage, () => sessions.Brand.DataBucket, async ct => await sessions.CurrentOwnerIdAsync(ct) ?? "",
            Network.IsOnline);
        _ = ReadKitchenSetupAsync(storage, sessions);
    }

    /// <summary>The venue's calls as the call journal answers them now; a refusal is remembered for the command.</summary>
    public async Task<CallerLiveOutcome> CallsAsync()
    {
        var outcome = await LastCaller!.LiveAsync(await OwnerId(_life.Token) ?? "", LocationId, _life.Token);
        CallerJournalRefused.Value = outcome is CallerLiveOutcome.NoJournal;
        return outcome;
    }

    /// <summary>The call linked to the ticket (<see cref="CallerLinks"/>): once the order it started is created, the
    /// call's outcome is that order; a ticket moved to another order drops the link.</summary>
    private void OnCallerTicket(TakingUi t)
    {
        var links = CallerLinks.Of(Controller);
        if (links.Current is not { } link) return;
        switch (PosCaller.LinkStep(link, t.TargetOrder?.OrderId))
        {
            case CallerLinkStep.Outcome:
                links.ClearIf(link);
                _ = Task.Run(async () =>
                {
                    if (!await LastCaller!.OutcomeAsync(await OwnerId(_life.Token) ?? "", link.LocationId ?? LocationId, link.CallId,
                            link.OrderId!, _life.Token))
                        Ports.Flash("The call was not marked as ordered.");
                });
                break;
            case CallerLinkStep.Drop:
                links.ClearIf(link);
                break;
        }
    }

    private async Task ReadKitchenSetupAsync(IS3Storing storage, ISessionProviding sessions)
    {
        try
        {
            var owner = await sessions.CurrentOwnerIdAsync(_life.Token) ?? "";
            KitchenSetup.Value = PosKitchenSetup.Parse(
                await storage.DownloadTextAsync(sessions.Brand.DataBucket, PosViewSettingsRepository.KdsPath(owner), _life.Token));
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Ports.Flash(ex.Message); }
    }

    /// <summary>The open order's kitchen ticket repeated to the kitchen, its outcome flashed.</summary>
    public async Task RepeatToKitchenAsync()
    {
        var texts = PosKitchenTexts.ForLocale("en");
        var r = await Controller.RepeatTicketToKitchenAsync(_life.Token);
        Ports.Flash(r.Ok ? texts.ReprintDone : r.Detail ?? texts.ReprintFailed);
    }

    /// <summary>The open order's bill printed as a precheck (<see cref="PosOrderController.TableBillAsync"/>), or one
    /// guest's part of it (<see cref="PosOrderController.GuestPrecheckBillAsync"/>), with the bill's scan code
    /// (<see cref="PosBillQr"/>) when asked, in the guest's second language when one is picked; the precheck is noted
    /// on the ticket. The error when nothing was printed.</summary>
    public async Task<string?> PrintBillAsync(bool qr, string? lang, int guest = 0)
    {
        if (Controller.Taking.Value.TargetOrder is not { } order) return "Save the order first.";
        var langs = lang is not null && TillLocation is { } loc ? new ReceiptLang.Langs(Controller.GuestLangPrimary(loc), lang) : null;
        var bill = guest > 0
            ? await Controller.GuestPrecheckBillAsync(order, guest, "Guest " + guest, _life.Token, langs, langs?.Primary)
            : await Controller.TableBillAsync(order, _life.Token, langs, langs?.Primary);
        if (bill is null) return guest > 0 ? "This guest has nothing on the bill." : "The order could not be read.";
        var now = DateTimeOffset.UtcNow;
        var code = qr && PosBillQr.Payload(order.OrderId) is { } data
            ? new BillCodeLine(data, PosBillQr.Number(order.OrderNumber > 0 ? order.OrderNumber : null, order.OrderId)) : null;
        var doc = PrecheckDocument.Build(bill, PaperText, now.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), billCode: code);
        var printed = await Slips.PrintAsync(LocationId, doc, PrecheckPrinter.NewOpId(), PaperText, _life.Token);
        if (printed is PrecheckOutcome.Failed f) return "The bill was not printed: " + f.Reason;
        Controller.NotePrecheck(order.OrderId, now.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        return null;
    }
}
