using System.Globalization;
using System.Text.RegularExpressions;
using Garvora.Orders.Bill;
using Garvora.Orders.Kiosk;
using Garvora.Orders.Pay;
using Garvora.Pos.Money;

namespace Garvora.Pos.Kiosk;

/// <summary>WinPos's share of the kiosk-document production decision: WHICH outputs to make,
/// WHICH document each becomes, and WHERE each one goes (the device bindings).
/// Pure: the events in, the plan out — and the OpIds, which are the whole reason a press
/// of Print again cannot be a second document.</summary>
public static class KioskPrintPolicy
{
    /// <summary>42 columns — the size every kiosk document is composed for.</summary>
    public const int Width = 42;

    /// <summary>How long a Receipt Printer waits for the NUMBER of an order a Kiosk
    /// submitted with none, before it gives up.</summary>
    public const long NumberWaitMs = 6_000;

    /// <summary>Every kiosk document's code page, WinPos-side — "auto".</summary>
    public const string Codepage = "auto";

    /// <summary>The label a Kiosk's print outputs carry, WinPos's ONE reading of it: the
    /// register's own order number paired with the Code; the Code alone when the number
    /// is absent or zero — not one figure invented beside it.</summary>
    public static KioskOrderLabel OrderLabel(string? orderNumber, string orderId)
    {
        var code = orderId.Trim().ToUpperInvariant();
        // A null number is treated like an empty one.
        var s = orderNumber?.Trim() ?? "";
        // A leading "#" on the order number is dropped; a bare number is accepted as well.
        if (s.StartsWith('#')) s = s[1..].Trim();
        // A number made only of zeros ("0", "#000") counts as absent and gives the Code alone. Any
        // other number is kept as written, so "#007" prints as "007".
        if (s.Length == 0 || s.TrimStart('0').Length == 0) return new KioskOrderLabel.CodeOnly(code);
        return new KioskOrderLabel.WithNumber(s, code);
    }

    /// <summary>
    /// A null, zero or negative number gives the Code alone.
    /// </summary>
    public static KioskOrderLabel OrderLabel(int? orderNumber, string orderId)
        => OrderLabel(orderNumber is > 0 ? orderNumber.Value.ToString(CultureInfo.InvariantCulture) : null, orderId);

    /// <summary>The OpId of one of the kiosk's documents: its kind and the ORDER'S public
    /// identity — distinct outputs of one order take distinct OpIds; a press of Print again
    /// takes the SAME one, and is not a second document.</summary>
    public static string OpId(KioskOutputKind kind, string orderId)
    {
        // Trimming and upper-casing make " ab12 " and "AB12" yield the same OpId
        // "kiosk_ticket_AB12". This is what lets a press of Print again land on the existing
        // document.
        var tag = orderId.Trim().ToUpperInvariant();
        return kind switch
        {
            KioskOutputKind.OrderNumber => "kiosk_ticket_" + tag,
            KioskOutputKind.GuestReceipt => "kiosk_receipt_" + tag,
            _ => throw new ArgumentException("no kiosk paper for " + KioskOutputWire.Wire(kind), nameof(kind)),
        };
    }

    /// <summary>The OpId of one Reprint of an order's document: the ORIGINAL document's own
    /// OpId with <c>_copy_</c> and the request's safe characters (at most 48) appended.</summary>
    public static string CopyOpId(KioskOutputKind kind, string orderId, string requestId)
    {
        // Only letters, digits, '-' and '_' survive, and the result is cut to 48 characters. So "a
        // b/c" becomes "abc". Request ids that differ only in dropped characters share one copy
        // OpId.
        var safe = new string(requestId.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return OpId(kind, orderId) + "_copy_" + (safe.Length > 48 ? safe[..48] : safe);
    }

    /// <summary>The idempotency key one copy request is sent to a Receipt Printer under —
    /// the previous copy's own request_id when that copy's delivery went unanswered, so
    /// retrying the SAME copy never makes a second document; otherwise the caller's fresh key.</summary>
    public static string CopyRequestId(KioskPrintResult? previous, string? previousRequestId, Func<string> fresh)
        => previous is { Reprint: true, Outcome: KioskOutputOutcome.Unknown } && !string.IsNullOrWhiteSpace(previousRequestId)
            ? previousRequestId!
            : fresh();

    /// <summary>The policy in one place: with no device list, the explicitly bound device,
    /// else the register's receipt-printer role. With a device list, an explicit binding
    /// wins when that printer is in the list and fails closed with printer_missing when it
    /// is not. Without one, a single receipt-role printer (or, with none, a single blank-role
    /// printer) is used; several leave it to the role; none is refused.</summary>
    public static KioskPrinterTarget PrinterTarget(
        KioskOutputKind kind, KioskPrintBindings bindings, IReadOnlyList<KioskBridgeDevice>? devices)
    {
        var explicitId = bindings.PrinterFor(kind);
        // With no device list nothing can be checked, so an explicit binding is trusted as given.
        if (devices is null)
            return explicitId is null ? KioskPrinterTarget.Role.Instance : new KioskPrinterTarget.Device(explicitId, true);
        // A kitchen-role device counts as a printer here. It can satisfy an explicit binding, and
        // it turns a missing guest printer into no_guest_printer rather than no_printer.
        bool Printer(KioskBridgeDevice d) => d.Kind == "printer" || d.Role is "receipt_printer" or "kitchen_printer";
        var printers = devices.Where(Printer).ToList();
        if (explicitId is not null)
        {
            var d = printers.FirstOrDefault(x => x.Id == explicitId);
            // An explicit binding never falls back to the role or to another printer. A bound id
            // missing from the list is refused with printer_missing, carrying that id.
            return d is not null ? new KioskPrinterTarget.Device(d.Id, true) : new KioskPrinterTarget.Refused("printer_missing", explicitId);
        }
        // The receipt printer is a receipt printer: a kitchen printer is never picked for a
        // guest receipt. With no receipt-role printer, a blank-role true printer serves.
        var receipts = printers.Where(d => d.Role == "receipt_printer").ToList();
        if (receipts.Count == 0)
            receipts = printers.Where(d => d.Role.Length == 0 && d.Kind == "printer").ToList();
        // One candidate is bound automatically, marked not explicit. Several leave the choice to
        // the receipt-printer role. None is refused: "no_printer" when the list has no printer at
        // all, otherwise "no_guest_printer".
        return Orders.Kiosk.KioskDeviceContract.ResolveBinding(receipts, null, d => d.Id, d => d.Name + "|" + d.Id) switch
        {
            Orders.Kiosk.KioskBinding<KioskBridgeDevice>.Auto a => new KioskPrinterTarget.Device(a.Item.Id, false),
            Orders.Kiosk.KioskBinding<KioskBridgeDevice>.Ambiguous => KioskPrinterTarget.Role.Instance,
            _ => new KioskPrinterTarget.Refused(printers.Count == 0 ? "no_printer" : "no_guest_printer"),
        };
    }

    /// <summary>The plan for one paid Kiosk order: the documents to print, each to the printer
    /// <see cref="PrinterTarget"/> resolves under a kind's fixed OpId, and the result every
    /// output has BEFORE anything is printed: Pending for a planned document, Error for one
    /// with no printer, and the disabled, kitchen and fiscal lines.
    /// The plan is pure data: running it is the caller's job (RunAsync).</summary>
    public static KioskPrintPlan Plan(
        KioskPrintOrder order,
        KioskOutputs outputs,
        KioskPrintBindings? bindings = null,
        IReadOnlyList<KioskBridgeDevice>? devices = null,
        bool hasKitchen = true,
        FiscalOutcome? fiscal = null,
        string? at = null)
    {
        // With no bindings given, nothing is bound explicitly, so every paper goes through device
        // discovery or the role.
        bindings ??= new KioskPrintBindings(null, null);
        var label = OrderLabel(order.OrderNumber, order.OrderId);
        var labels = KioskPrintLabels.ForLanguage(order.Language);
        var jobs = new List<KioskPrintJob>();
        var results = new List<KioskPrintResult>();

        // A document whose printer is refused fails with the refusal's code; otherwise it
        // becomes a job and stays Pending until the device answers.
        void Paper(KioskOutputKind kind, PrintDocument doc)
        {
            var opId = OpId(kind, order.OrderId);
            var target = PrinterTarget(kind, bindings!, devices);
            if (target is KioskPrinterTarget.Refused refused)
            {
                // The failed result still carries the OpId, so a later copy is keyed to this
                // order's document.
                results.Add(new KioskPrintResult(kind, KioskOutputOutcome.Error, refused.DeviceId, at, false, refused.Code, opId));
                return;
            }
            var job = JobOf(kind, opId, doc, target, false);
            jobs.Add(job);
            // DeviceId is null when the job is routed by role rather than to a device.
            results.Add(new KioskPrintResult(kind, KioskOutputOutcome.Pending, job.DeviceId, at, false, null, opId));
        }

        if (outputs.OrderNumberPaper) Paper(KioskOutputKind.OrderNumber, TicketDocument(label, labels));
        else results.Add(new KioskPrintResult(KioskOutputKind.OrderNumber, KioskOutputOutcome.ScreenOnly, null, at, false, null, null));

        // The disabled check comes first, so a disabled receipt carries no code even when the
        // order was paid at the counter.
        if (!outputs.GuestReceiptEnabled) results.Add(new KioskPrintResult(KioskOutputKind.GuestReceipt, KioskOutputOutcome.NotConfigured, null, at, false, null, null));
        else if (!order.PaidAtKiosk) results.Add(new KioskPrintResult(KioskOutputKind.GuestReceipt, KioskOutputOutcome.NotConfigured, null, at, false, "pay_at_counter", null));
        else Paper(KioskOutputKind.GuestReceipt, ReceiptDocument(order, label, labels));

        // Kitchen output is never printed by this plan. It is Routed when a kitchen is
        // expected, else NotConfigured.
        results.Add(new KioskPrintResult(KioskOutputKind.Kitchen, hasKitchen && outputs.KitchenMode != "none" ? KioskOutputOutcome.Routed : KioskOutputOutcome.NotConfigured, null, at, false, null, null));

        // The fiscal line: one result, in ONE shared vocabulary.
        results.Add(KioskPrintOutcomes.FromFiscal(fiscal, outputs.FiscalEnabled, order.PaidAtKiosk, null, at, order.PaidAtKiosk ? order.OrderId : null));

        // Which outputs the shop required.
        var required = new HashSet<KioskOutputKind>();
        if (outputs.OrderNumberRequired) required.Add(KioskOutputKind.OrderNumber);
        if (outputs.GuestReceiptRequired) required.Add(KioskOutputKind.GuestReceipt);
        if (outputs.FiscalRequired) required.Add(KioskOutputKind.Fiscal);

        // Results are sorted by the kind's enum value, so their order does not depend on the order
        // they were added above.
        return new KioskPrintPlan(
            order.OrderId,
            label,
            jobs,
            results.OrderBy(r => (int)r.Kind).ToArray(),
            required);
    }

    /// <summary>The REQUIRED outputs still unmet: for each, the latest of the given results
    /// of its kind, else the plan's own result, still needs attention.</summary>
    public static IReadOnlyList<KioskOutputKind> RequiredUnmet(KioskPrintPlan plan, IEnumerable<KioskPrintResult> results)
    {
        var last = new Dictionary<KioskOutputKind, KioskPrintResult>();
        // Results are read in the order given, so callers must pass older results before newer
        // ones. Every required kind has a plan result to fall back on, because Plan always adds
        // one per kind.
        foreach (var r in results) last[r.Kind] = r; // last wins
        return plan.Required
            .Where(k => (last.GetValueOrDefault(k) ?? plan.Result(k)).NeedsAttention)
            .OrderBy(k => (int)k)
            .ToArray();
    }

    /// <summary>The plan's results with the fiscal line refreshed.</summary>
    public static KioskPrintPlan WithFiscal(KioskPrintPlan plan, KioskOutputs outputs, FiscalOutcome? fiscal, bool paidAtKiosk, string? at = null)
        => plan with
        {
            Results = plan.Results.Select(r => r.Kind == KioskOutputKind.Fiscal
                ? KioskPrintOutcomes.FromFiscal(fiscal, outputs.FiscalEnabled, paidAtKiosk, null, at, paidAtKiosk ? plan.OrderId : null)
                : r).ToArray(),
        };

    /// <summary>The Reprint button's action for one kind: permitted only for kinds that may be
    /// reprinted; the copy is a NEW document under its own copy OpId, nothing replaced, and
    /// goes to the resolved printer or not at all.</summary>
    public static KioskReprint Reprint(KioskOutputKind kind, KioskPrintOrder order, string requestId,
        KioskPrintBindings? bindings = null, IReadOnlyList<KioskBridgeDevice>? devices = null, string? at = null)
    {
        if (!KioskOutputWire.CanReprint(kind))
            return new KioskReprint.Forbidden(new KioskPrintResult(kind, KioskOutputOutcome.Error, null, at, true, "reprint_forbidden", null));
        var label = OrderLabel(order.OrderNumber, order.OrderId);
        var labels = KioskPrintLabels.ForLanguage(order.Language);
        var opId = CopyOpId(kind, order.OrderId, requestId);
        // Every kind other than the ticket gets the receipt layout. Only kinds that pass
        // CanReprint reach this line.
        var doc = kind == KioskOutputKind.OrderNumber ? TicketDocument(label, labels, labels.TicketCopy) : ReceiptDocument(order, label, labels, labels.ReceiptCopy);
        if (PrinterTarget(kind, bindings ?? new KioskPrintBindings(null, null), devices) is KioskPrinterTarget.Refused refused)
            return new KioskReprint.Forbidden(new KioskPrintResult(kind, KioskOutputOutcome.Error, refused.DeviceId, at, true, refused.Code, opId));
        // PrinterTarget is pure, so this second call resolves the same target the refusal check
        // just saw.
        return new KioskReprint.Allowed(JobOf(kind, opId, doc, PrinterTarget(kind, bindings ?? new KioskPrintBindings(null, null), devices), true));
    }

    /// <summary>What one result wants next: nothing, a retry or a wait when the
    /// print is offline, a copy when its outcome could not be told, or a check
    /// of the printer otherwise; a fiscal line that needs attention is reconciled on the
    /// register.</summary>
    public static KioskPrintNext Next(KioskPrintResult result)
    {
        // Kitchen results never ask for anything, whatever their outcome.
        if (result.Kind == KioskOutputKind.Kitchen) return KioskPrintNext.None; // paperless by design
        if (result.Kind == KioskOutputKind.Fiscal)
            return result.NeedsAttention ? KioskPrintNext.ReconcileOnRegister : KioskPrintNext.None;
        return result.Outcome switch
        {
            KioskOutputOutcome.Done or KioskOutputOutcome.ScreenOnly or KioskOutputOutcome.Routed or KioskOutputOutcome.NotConfigured or KioskOutputOutcome.Pending => KioskPrintNext.None,
            KioskOutputOutcome.Offline => result.Code == "queued" ? KioskPrintNext.WaitQueue : KioskPrintNext.RetrySame,
            KioskOutputOutcome.Unknown => KioskPrintNext.Copy,
            _ => KioskPrintNext.CheckPrinter,
        };
    }

    /// <summary>Runs a plan's jobs through <paramref name="send"/>, one result per job, in
    /// order. A send that throws is a BROKEN delivery — delivery_broken, its outcome
    /// unknown; a cancellation is not swallowed and propagates to the caller.</summary>
    public static async Task<IReadOnlyList<KioskPrintResult>> RunAsync(
        IReadOnlyList<KioskPrintJob> jobs, Func<KioskPrintJob, Task<KioskPrintResult>> send, Func<string>? at = null)
    {
        var outList = new List<KioskPrintResult>(jobs.Count);
        foreach (var job in jobs)
        {
            // Jobs are sent one at a time, so each result sits at the same index as its job.
            try { outList.Add(await send(job).ConfigureAwait(false)); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A send that throws becomes Unknown with "delivery_broken", keeping the job's
                // OpId and Reprint flag. Next maps it to Copy. For a reprint, CopyRequestId then
                // reuses the previous request id, so the retry cannot become a second document.
                outList.Add(new KioskPrintResult(job.Kind, KioskOutputOutcome.Unknown, job.DeviceId, at?.Invoke(), job.Reprint, "delivery_broken", job.OpId));
            }
        }
        return outList;
    }

    /// <summary>The order-number ticket: the copy label when it is a copy; with an order
    /// number, the title, the number in large type and "Code: …"; without one, the code
    /// label and the Code in large type.</summary>
    public static PrintDocument TicketDocument(KioskOrderLabel label, KioskPrintLabels labels, string? copyLabel = null)
    {
        var lines = new List<PrintLine>();
        // The copy label always comes first, so a copy is marked before anything else on the
        // paper.
        if (copyLabel is not null) lines.Add(new PrintLine(Type: null, Text: Clean(copyLabel), Align: "center", Bold: true));
        if (label is KioskOrderLabel.WithNumber)
        {
            lines.Add(new PrintLine(Type: null, Text: Clean(labels.TicketTitle), Align: "center", Bold: true));
            // The number is size 3 on the ticket and size 2 on the receipt. Without a number, the
            // Code itself is the large line.
            lines.Add(new PrintLine(Type: null, Text: Clean(label.Primary), Align: "center", Bold: true, Size: 3));
            lines.Add(new PrintLine(Type: null, Text: Clean(labels.OrderCode) + ": " + Clean(label.Code), Align: "center", Bold: false));
        }
        else
        {
            lines.Add(new PrintLine(Type: null, Text: Clean(labels.OrderCode), Align: "center", Bold: true));
            lines.Add(new PrintLine(Type: null, Text: Clean(label.Code), Align: "center", Bold: true, Size: 2));
        }
        return new PrintDocument(Width, lines) { Codepage = Codepage, Beep = PrintBeep.Default };
    }

    /// <summary>The guest's receipt: the copy label when it is a copy; the Location name; the
    /// order number and Code, else the Code alone; the rule; the lines and the charges in
    /// columns, the bold Total; "paid by card" when paid at the kiosk; and the not-fiscal
    /// note. The figures print at the order currency's own digits.</summary>
    public static PrintDocument ReceiptDocument(KioskPrintOrder order, KioskOrderLabel label, KioskPrintLabels labels, string? copyLabel = null)
    {
        var currency = order.Currency.Trim();
        string Amount(double n) => PaperAmount(n, currency);
        var lines = new List<PrintLine>();
        if (copyLabel is not null) lines.Add(new PrintLine(Type: null, Text: Clean(copyLabel), Align: "center", Bold: true));
        var where = Clean(order.LocationName);
        // A location name that is empty after cleaning leaves no line.
        if (where.Length > 0) lines.Add(new PrintLine(Type: null, Text: where, Align: "center", Bold: true));

        if (label is KioskOrderLabel.WithNumber)
        {
            lines.Add(new PrintLine(Type: null, Text: Clean(label.Primary), Align: "center", Bold: true, Size: 2));
            lines.Add(new PrintLine(Type: null, Text: Clean(labels.OrderCode) + ": " + Clean(label.Code), Align: "center", Bold: false));
        }
        else
        {
            lines.Add(new PrintLine(Type: null, Text: Clean(labels.OrderCode), Align: "center", Bold: false));
            lines.Add(new PrintLine(Type: null, Text: Clean(label.Code), Align: "center", Bold: true));
        }
        lines.Add(new PrintLine(Type: "rule", Text: null));

        foreach (var it in order.Lines)
        {
            var options = Clean(it.Options ?? "");
            var nm = Clean(it.Name) + (options.Length > 0 ? " (" + options + ")" : "");
            // The quantity prefix appears only for positive quantities other than 1. For example,
            // 2 gives "2× Burger" and 0.5 gives "0.5× Burger". Zero or negative quantities show
            // the name alone.
            var left = it.Qty != 1 && it.Qty > 0 ? QtyText(it.Qty) + "× " + nm : nm;
            lines.Add(new PrintLine(Type: "cols", Text: null, Align: null, Bold: false, Size: null, Left: left, Right: Amount(it.LineTotal)));
        }
        // Charges of zero or less are left off the receipt, as are packaging and tip below.
        if (order.ServiceFee > 0) lines.Add(new PrintLine(Type: "cols", Text: null, Align: null, Bold: false, Size: null, Left: Clean(labels.ServiceFee), Right: Amount(order.ServiceFee)));
        if (order.Packaging > 0)
            lines.Add(new PrintLine(Type: "cols", Text: null, Align: null, Bold: false, Size: null, Left: Clean(labels.Packaging), Right: Amount(order.Packaging)));
        if (order.Tip > 0) lines.Add(new PrintLine(Type: "cols", Text: null, Align: null, Bold: false, Size: null, Left: Clean(labels.Tip), Right: Amount(order.Tip)));
        lines.Add(new PrintLine(Type: "rule", Text: null));
        // With a currency, the Total goes through CashSlips.Money. With none, it is the bare
        // figure like the lines above.
        lines.Add(new PrintLine(Type: "cols", Text: null, Align: null, Bold: true, Size: null, Left: Clean(labels.Total), Right: currency.Length == 0 ? Amount(order.Total) : CashSlips.Money(order.Total, currency)));
        if (order.PaidAtKiosk) lines.Add(new PrintLine(Type: null, Text: Clean(labels.PaidByCard), Align: "center", Bold: false));
        lines.Add(new PrintLine(Type: null, Text: Clean(labels.NotFiscal), Align: "center", Bold: false));
        return new PrintDocument(Width, lines) { Codepage = Codepage, Beep = PrintBeep.Default };
    }

    private static KioskPrintJob JobOf(KioskOutputKind kind, string opId, PrintDocument doc, KioskPrinterTarget t, bool reprint)
    {
        var dev = t as KioskPrinterTarget.Device;
        // A role-routed job goes to the "receipt_printer" role with no device id and is never
        // marked explicit.
        var req = dev is not null
            ? new KioskPrintRequest(opId, doc, dev.DeviceId)
            : new KioskPrintRequest(opId, doc, Role: "receipt_printer");
        return new KioskPrintJob(kind, opId, req, dev?.DeviceId, dev?.Explicit ?? false, reprint);
    }

    /// <summary>A label clean of every control character: tabs and line breaks become
    /// spaces, runs of spaces collapse to one, and the ends are trimmed.</summary>
    internal static string Clean(string s)
        => Spaces.Replace(new string(s.Select(c => c is '\t' or '\n' or '\r' ? ' ' : c).Where(c => !char.IsControl(c)).ToArray()), " ").Trim();

    /// <summary>
    /// Only runs of plain spaces collapse. Tabs and line breaks are turned into spaces before this
    /// runs.
    /// </summary>
    private static readonly Regex Spaces = new(" {2,}", RegexOptions.CultureInvariant);
    /// <summary>The figure on the paper, at the currency's own digits.</summary>
    private static string PaperAmount(double n, string currency) => n.ToString(
        Orders.Bill.BillMoney.IsZeroDecimal(currency) ? "0" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>A quantity: a whole count as a whole number; a quantity that is not a whole
    /// count keeps every figure past the point.</summary>
    private static string QtyText(double q) => q % 1 == 0
        ? ((long)q).ToString(CultureInfo.InvariantCulture)
        : ((decimal)q).ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>Whether the currency prints no decimals.</summary>
    public static bool ZeroDecimal(string currency) => Orders.Bill.BillMoney.IsZeroDecimal(currency);
}
