/*
 * Decides whether an order's active items need an age check, asks the age-check host, and stores a
 * verified record. The method returns null when no check applies, when an earlier record already
 * covers the age, or when the answer verifies. It returns the required-age toast text when
 * verification fails.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;
using Garvora.Pos.Taking.LineStaff;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{

    private async Task<string?> WriteAgeRuleForBill(OrderFile file, OrderSummary o, CancellationToken ct)
    {
        // A missing file or host, location, settings or age menu all end quietly with null.
        if (file is null || !AgeCheck.HasHost)
            return null;
        var loc = LocationFor(o.LocationId);
        var cfg = loc is null ? null : AgeSettingsFor(loc);
        if (loc is null || cfg is null)
            return null;
        var menu = await AgeMenuForAsync(loc, ct).ConfigureAwait(false);
        if (menu is null) return null;
        var tickLines = BillBuilder.ActiveItems(file).Select(i =>
        {
            // A single unweighed item shows only its name, or its ItemId without a name. Other
            // items get a quantity suffix of up to three decimals, so 2 gives "Cola ×2" and 0.5
            // gives "Cola ×0.5".
            var label = i.Quantity == 1 && i.SoldByWeight != true
                ? (i.ItemName ?? i.ItemId)
                : (i.ItemName ?? i.ItemId) + " ×" +
                  i.Quantity.ToString("0.###", CultureInfo.InvariantCulture);
            return new AgeCheckTicket.Line(
                i.LineId,
                i.ItemId,
                label,
                [.. (i.ComboSelections ?? []).Select(c => c.ItemId).Where(id => !string.IsNullOrEmpty(id))],
                false,
                i.TotalPrice);
        }).ToList();
        var gate = AgeCheckTicket.RequiredAge(tickLines, cfg, menu, null);
        if (gate is null) return null;
        // Records are keyed by the lowercased order id. A prior minAge of 21 against a required 18
        // skips the prompt, while a prior 18 against 21 asks again.
        if (_ageRecords.TryGetValue(o.OrderId.ToLowerInvariant(), out var prior))
        {
            var pa = (int?)prior["minAge"];
            if (pa is not null && pa >= gate) return null;
        }
        var prompt = AgeCheckTicket.Prompt(
            tickLines, cfg, menu, null, -Interlocked.Increment(ref _agePayToken));
        if (prompt is null)
            return null;
        prompt = prompt with
        {
            OrderId = o.OrderId,
            OrderNumber = o.OrderNumber > 0
                ? o.OrderNumber.ToString(CultureInfo.InvariantCulture)
                : null,
        };
        _agePayOrder = (o.OrderId, loc.Id);
        var res = await AgeCheck.AskAsync(prompt).ConfigureAwait(false);
        var rule = AgeCheckRules.VerifiedRecord(res, gate);
        // A failed check writes no record.
        if (rule is null)
            return AgeCheckTexts.RequiredToast;
        WriteAgeRecord(loc, o.OrderId, rule);
        return null;
    }
}
