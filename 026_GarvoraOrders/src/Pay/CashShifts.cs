using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Orders.Data;

namespace Garvora.Orders.Pay
{
    /// <summary>One open cash shift as the settlement picker sees it: the shift id, the opener's stable login and the
    /// public display name. The picker shows <see cref="CashierLabel"/>.</summary>
    public sealed record CashShift(string Id, string CashierSub, string? CashierName)
    {
        /// <summary>The opener's text form, their public display name first.</summary>
        public string CashierLabel => string.IsNullOrWhiteSpace(CashierName) ? CashierSub : CashierName!;
    }

    /// <summary>Reads the location's open cash shifts through POST /cash-shift action <c>open_shifts</c> for the
    /// split-by-cashier picker. A reply without a shifts list degrades to an empty list.</summary>
    public sealed class CashShiftsClient(StaffApi api)
    {
        /// <summary>The location's open shifts, in the server's order.</summary>
        public async Task<IReadOnlyList<CashShift>> OpenShiftsAsync(string locationId, CancellationToken ct = default) =>
            Parse(await api.PostAsync("/cash-shift",
                new JsonObject { ["action"] = "open_shifts", ["locationId"] = locationId }, ct)
                .ConfigureAwait(false));

        /// <summary>Pure wire parse, unit-testable without an account scope. A shift row is kept only with a non-blank
        /// id; an absent cashier sub becomes the empty sub, an absent name null.</summary>
        internal static IReadOnlyList<CashShift> Parse(JsonObject data)
        {
            // A reply whose shifts field is missing or not an array gives an empty list rather
            // than an error.
            if (data["shifts"] is not JsonArray shifts) return Array.Empty<CashShift>();
            var list = new List<CashShift>();
            foreach (var node in shifts)
            {
                // Rows that are not objects or whose id is missing, not a string or blank are
                // dropped silently.
                if (node is not JsonObject row || row["id"] is not JsonValue id || !id.TryGetValue(out string? shiftId)
                    || string.IsNullOrWhiteSpace(shiftId)) continue;
                var cashier = row["cashier"] as JsonObject;
                // A missing or non-string sub becomes "", so CashierLabel falls back to an empty
                // string when the name is also absent.
                var sub = (cashier?["sub"] as JsonValue)?.TryGetValue(out string? subValue) == true ? subValue! : "";
                var name = (cashier?["name"] as JsonValue)?.TryGetValue(out string? nameValue) == true ? nameValue : null;
                list.Add(new CashShift(shiftId!, sub, name));
            }
            return list;
        }
    }

    /// <summary>The split-by-cashier display's pure seams: the picker's initial selection.</summary>
    public static class ShiftAttribution
    {
        /// <summary>One open shift is its own answer. More than one: the caller's own shift when they hold one, so quiet
        /// operation stays a single tap, otherwise the explicit empty selection that forces a choice. Zero is the empty
        /// string.</summary>
        public static string InitialSelection(IReadOnlyList<CashShift> shifts, string? myCashierSub) => shifts.Count switch
        {
            > 1 => shifts.FirstOrDefault(s => s.CashierSub == myCashierSub)?.Id ?? "",
            1 => shifts[0].Id,
            _ => ""
        };
    }

    /// <summary>The integrated cash-terminal arithmetic: quick tender amounts for a due, parsing of the typed tender
    /// and the change it leaves. No quick amount is less than the due, so pressing one can only move a settlement
    /// <i>toward</i> sufficiency.</summary>
    public static class CashTender
    {
        /// <summary>The note steps the quick amounts round the due up to.</summary>
        private static readonly double[] Steps = [5, 10, 50, 100, 500];

        /// <summary>
        /// Unused in the shown code; the cap of five is applied by Take(5) in QuickOptions.
        /// </summary>
        private const int MaxRounded = 4;

        /// <summary>The distinct quick amounts for a due: the due itself to the kopeck first, then the due rounded up to
        /// each step that lies above it, five at most. A due of 2600 RUB yields 2600 RUB and 3000 RUB. A non-positive or
        /// non-finite due yields none: nothing answers a free order.</summary>
        public static IReadOnlyList<double> QuickOptions(double due)
        {
            // NaN, infinities, zero and negative dues all yield no options.
            if (!double.IsFinite(due) || due <= 0) return Array.Empty<double>();
            // Rounds to the kopeck through whole kopecks, e.g. 2599.996 becomes 259999.6, rounded
            // to 260000, giving 2600.00.
            var rounded = BillMoney.RoundLong(due * 100) / 100.0;
            var options = new List<double> { rounded };
            foreach (var step in Steps)
            {
                // The 1e-9 nudge keeps a due already on a step from rounding one step higher: 2600
                // against step 100 gives ceil(25.99999…)=26, so 2600. For 2603 the steps give
                // 2605, 2610, 2650, 2700, 3000.
                var option = BillMoney.RoundLong(Math.Ceiling((rounded - 1e-9) / step) * step * 100) / 100.0;
                // Keeps only amounts strictly above the due and not already listed, so a due on a
                // step adds nothing for that step.
                if (option > rounded + 1e-9 && options.All(o => Math.Abs(o - option) >= 1e-9)) options.Add(option);
            }
            // The due plus at most five steps can reach six entries; the cap drops the last.
            return options.Take(5).ToList();
        }

        /// <summary>The cash-tender field as the cashier typed it, parsed as money (a comma counts as the decimal
        /// separator); null when it is not one (empty, a letter, negative, not finite).</summary>
        public static double? Parse(string? text)
        {
            // Commas become dots before an invariant-culture parse, so "2 600,50" still fails on
            // the space while "2600,50" reads as 2600.5.
            var trimmed = text?.Trim().Replace(',', '.');
            // Null, empty and whitespace-only input all count as no amount.
            if (string.IsNullOrEmpty(trimmed)) return null;
            return double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) && value >= 0
                ? value
                : null;
        }

        /// <summary>The tender state of a typed amount against the due: what was handed (an unreadable or absent amount
        /// counts as the due), the change owed back, and whether it covers.</summary>
        public static Result Resolve(string? text, double due) => Resolve(Parse(text), due);

        /// <inheritdoc cref="Resolve(string?, double)"/>
        public static Result Resolve(double? received, double due)
        {
            // A negative due is treated as zero, so any tender covers it.
            var total = BillMoney.Round2(Math.Max(0, due));
            // An unreadable, negative or non-finite amount counts as the due itself, which then
            // covers exactly with zero change.
            var amount = received is { } value && double.IsFinite(value) && value >= 0 ? BillMoney.Round2(value) : total;
            // Received is not clamped up to the total, so a short amount reports itself with zero
            // change and Enough false; the 1e-9 tolerance absorbs float error after rounding.
            return new Result(amount, BillMoney.Round2(Math.Max(0, amount - total)), amount + 1e-9 >= total);
        }

        /// <summary>A quick option as plain text: a whole amount without decimals ("2605" not "2605,00"), otherwise to
        /// the kopeck, dot-separated whatever the device culture.</summary>
        public static string PlainAmount(double v) => v == Math.Floor(v)
            ? ((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : BillMoney.Round2(v).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A typed amount resolved against the due. Change is never negative: an amount that does not cover the
        /// total leaves zero change and <c>Enough</c> false.</summary>
        public sealed record Result(double Received, double Change, bool Enough)
        {
        }
    }

    /// <summary>What a fallback sale records into the local order replica: the total including the tip and, for cash,
    /// the amount received and the change.</summary>
    public sealed record FallbackPosPayment(double Total, double? Received, double? Change)
    {
        /// <summary>The fields of a fallback settle of <paramref name="totalAmount"/> plus <paramref name="tip"/>:
        /// <c>Total</c> is the settled sum including the tip; cash is taken as received exactly, with no change.</summary>
        public static FallbackPosPayment Of(double totalAmount, double tip, string method)
        {
            // Total is rounded once, after the tip is added; rounding each part first could differ
            // by a kopeck.
            var total = BillMoney.Round2(totalAmount + tip);
            // Only the exact string "cash" records a received amount; any other method leaves
            // Received and Change null.
            return method == "cash"
                ? new FallbackPosPayment(total, total, 0)
                : new FallbackPosPayment(total, null, null);
        }

        /// <summary>Records a typed cash tender: Received and Change become the tender resolved against Total. Envelopes
        /// without Received (card) are left untouched. <paramref name="received"/> null means no readable typed amount:
        /// the default stands.</summary>
        public FallbackPosPayment WithCashReceived(double? received)
        {
            // Card envelopes keep null Received and are never given a cash tender.
            if (received is null || Received is null) return this;
            var tender = CashTender.Resolve(received, Total);
            return this with { Received = tender.Received, Change = tender.Change };
        }
    }
}
