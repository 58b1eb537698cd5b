/*
 * Turns a day-summary result and its print settings into a PaperInput made of a stacked subtitle,
 * a flat list of name/price items and a footer. Blocks picks which optional sections appear, based
 * on the document id and the applied settings. ToInput then fills items in a fixed order: totals,
 * refunds, prepayments, hours, staff and top items. Build chains the two and resolves styles. The
 * doc id "money.waiter-report" switches texts and staff rules, and HideMoney masks amounts as
 * "***" or leaves them blank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garvora.Orders.Bill;
using Garvora.Pos.DaySummary;

namespace Garvora.Pos.Money.Paper
{
    /// <summary>Day-summary report snapshot → paper input: title, as-of note, sales, refunds,
    /// prepayments, per-hour and per-staff blocks, top items.</summary>
    public sealed record DaySummaryPaperData(string Doc, string Day, string Time, string Currency, string Lang, string? LocationName = null, bool Stale = false, bool HideMoney = false, string? EmployeeName = null, IReadOnlyDictionary<string, string>? StaffNames = null /* sub → name, optional */);

    public static class DaySummaryPaper
    {
        /// <summary>Block toggles, default on. hours only applies to the day-summary report,
        /// byStaff to both reports, top always.</summary>
        public static (bool Hours, bool ByStaff, bool Top) Blocks(string doc, PrintDocApplied? ap) => (
            doc == "money.day-summary" && (ap?.Block("hours", true) ?? true),
            ap?.Block("byStaff", true) ?? true,
            ap?.Block("top", true) ?? true
        );

        private static string HourLabel(int h) => $"{h:00}:00";

        public static PaperInput ToInput(DaySummaryResult s, DaySummaryPaperData d, (bool Hours, bool ByStaff, bool Top) blocks)
        {
            string N(int x) => x.ToString(CultureInfo.InvariantCulture);
            var t = PaperTexts.For(PaperTexts.Shift, d.Lang);
            bool waiter = d.Doc == "money.waiter-report";
            var items = new List<PaperItem>();
            // jMoney masks amounts when money is hidden, but jShow always formats, so every jShow
            // call below must check HideMoney itself, as the hour, staff-detail and top lines do.
            string jMoney(double n) => d.HideMoney ? "***" : ShiftPaper.Money(n, d.Currency);
            string jShow(double n) => ShiftPaper.Money(n, d.Currency);
            void it(string name, string price = "") => items.Add(new PaperItem(name, price));

            var subTitleParts = new List<string> { waiter ? t["waiterReportTitle"] : t["daySummaryTitle"] };
            if (waiter && !string.IsNullOrEmpty(d.EmployeeName))
                subTitleParts.Add($"{t["employee"]}: {d.EmployeeName}");
            subTitleParts.Add(d.Day + " · " + PaperNum.Fill(t["asOf"], ("time", d.Time)));
            if (d.Stale) subTitleParts.Add(t["stale"]);
            if (d.HideMoney) subTitleParts.Add(t["hidden"]);

            // With no sales, refunds or prepayments, a single empty-state line replaces every
            // block, but the footer is still built.
            if (s.Sales.Count == 0 && s.Refunds.Count == 0 && s.Prepayments.Count == 0)
                it(waiter ? t["emptyMine"] : t["empty"]);
            else
            {
                it(t["sales"], jMoney(s.Sales.Total));
                it(PaperNum.Fill(t["checks"], ("n", N(s.Sales.Count))));
                it(t["avgCheck"], s.AvgCheck is double avg ? jMoney(avg) : "—");
                it(waiter ? t["myTips"] : t["tips"], jMoney(s.Tips));
                if (s.Refunds.Count > 0)
                {
                    // The refund amount is negated by putting "-" in front of the formatted total,
                    // and the net line is printed only when there are refunds.
                    it(t["refunds"] + " (" + N(s.Refunds.Count) + ")", d.HideMoney ? "***" : "-" + jShow(s.Refunds.Total));
                    it(t["net"], jMoney(s.Net));
                }
                if (s.Prepayments.Count > 0)
                    it(t["prepayments"] + " (" + N(s.Prepayments.Count) + ")", jMoney(s.Prepayments.Total));
                if (blocks.Hours)
                {
                    // Hours with no checks and a zero total are dropped, and a peak hour, when
                    // present, goes into the heading formatted as HH:00, so 9 becomes "09:00".
                    var hours = s.Hours.Where(h => h.Count > 0 || h.Total != 0).ToList();
                    if (hours.Count > 0)
                    {
                        string head = s.PeakHour is int peak
                            ? t["byHour"] + " · " + PaperNum.Fill(t["peak"], ("h", HourLabel(peak)))
                            : t["byHour"];
                        it(head);
                        foreach (var h in hours) it(HourLabel(h.Hour) + " (" + N(h.Count) + ")", d.HideMoney ? "" : jShow(h.Total));
                    }
                }
                // The waiter report lists staff only when StaffLines is set and at least one row
                // exists; the day summary lists them when there is more than one row or StaffLines
                // is set.
                if (blocks.ByStaff && (waiter ? s.StaffLines && s.Staff.Count > 0 : s.Staff.Count > 1 || s.StaffLines))
                {
                    it(waiter ? t["byStaffMine"] : t["byStaff"]);
                    foreach (var r in s.Staff)
                    {
                        // The name comes from the StaffNames entry for the row's sub if it is
                        // non-empty, otherwise from the row's own name, otherwise a dash.
                        string who = d.StaffNames is not null && d.StaffNames.TryGetValue(r.Sub, out string? nm) && !string.IsNullOrEmpty(nm) ? nm
                            : !string.IsNullOrEmpty(r.Name) ? r.Name : "—";
                        it(who, jMoney(r.Total));
                        // Breakdown lines are indented by two spaces, and a till line can appear
                        // only when services or goods is nonzero.
                        if (!d.HideMoney && (r.Services != 0 || r.Goods != 0))
                        {
                            if (r.Services != 0) it("  " + t["staffServices"], jShow(r.Services));
                            if (r.Goods != 0) it("  " + t["staffGoods"], jShow(r.Goods));
                            if (r.Till != 0) it("  " + t["staffTill"], jShow(r.Till));
                        }
                    }
                }
                if (blocks.Top && s.Top.Count > 0)
                {
                    it(t["top"]);
                    // Top items are numbered from 1 in the order the result gives them.
                    for (int i = 0; i < s.Top.Count; i++)
                        it($"{i + 1}. {s.Top[i].Name} x{PaperNum.Js(s.Top[i].Qty)}", d.HideMoney ? "" : jShow(s.Top[i].Total));
                }
            }
            var footer = new List<string>();
            // The pending count appears only when it is positive, and the notReport text always
            // comes last.
            if (s.Pending > 0) footer.Add(PaperNum.Fill(t["pending"], ("n", N(s.Pending))));
            footer.Add(t["notReport"]);
            // An empty location name gives a null title rather than an empty one.
            return new PaperInput
            {
                Title = string.IsNullOrEmpty(d.LocationName) ? null : d.LocationName,
                Subtitle = string.Join("\n", subTitleParts),
                Items = items,
                Footer = string.Join("\n", footer),
            };
        }

        /// <summary>Same as ToInput but resolves doc styles.</summary>
        public static PrintDocument Build(DaySummaryResult s, DaySummaryPaperData d, PrintDocApplied? ap)
            => ToInput(s, d, Blocks(d.Doc, ap)).Build(ap);
    }
}
