/*
 * Chooses the printer for a receipt, sends extra copies as separate jobs, and finds receipt
 * sections in a line list. Sections are found from layout markers: rules, size-2 title text,
 * images, and trailing blocks made of a feed followed by a barcode or QR code with an optional
 * caption. The finders return list indices, or -1, which Decorate and ApplyParts use as insert
 * points, so they must be recomputed after each insert.
 */
namespace Garvora.Orders.Bill;

public static partial class PrintDocPaper
{
    /// <summary>
    /// Priority order: an explicit choice, then a device printer with a non-empty DeviceId in
    /// device mode, then the fiscal target, then devicePrinter.
    /// </summary>
    public static PrinterTarget Target(PrintDocApplied ap, bool choiceMade, PrinterTarget choice, PrinterTarget devicePrinter)
    {
        if (choiceMade) return choice;
        if (ap.PrinterMode == "device" && ap.PrinterDevice is { DeviceId.Length: > 0 } d) return d;
        return FiscalTarget(ap) ?? devicePrinter;
    }

    public static PrinterTarget FiscalTarget(PrintDocApplied ap)
        => ap.PrinterMode == "fiscal" && ap.Fiscal is { } f ? new PrinterTarget(f.DeviceId ?? "", f.BridgeId, f.Name) { Fiscal = true } : null;

    public static FiscalPrintTarget FiscalOf(PrinterTarget t) => new(t.DeviceId, t.BridgeId, t.Name);

    /// <summary>
    /// Separate jobs are clamped to 1 to 5; when copies print in one job there is a single job.
    /// </summary>
    public static int Jobs(PrintDocApplied ap) => !ap.CopiesInOneJob ? Math.Clamp(ap.Copies, 1, 5) : 1;

    public static async Task<PrecheckOutcome> PrintCopiesAsync(PrintDocApplied ap, string opId, Func<string, Task<PrecheckOutcome>> print)
    {
        var first = await print(opId).ConfigureAwait(false);
        var jobs = Jobs(ap);
        if (jobs <= 1) return first;
        // Further copies are sent only if the first printed or was queued; each gets its own id
        // from OpIdFor, failures other than cancellation are ignored, and the result is always the
        // first copy's.
        if (first.IsPrinted || first is PrecheckOutcome.Queued)
            for (var n = 2; n <= jobs; n++)
            {
                try
                {
                    await print(PrintDocApplied.OpIdFor(opId, n)).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
        return first;
    }

    private static bool IsText(PrintLine l)
    {
        return (l.Type ?? "text") == "text";
    }

    private static bool IsCode(PrintLine l) => l.Type is "barcode" || (l.Type == "qr" && l.Module != 6);

    private static int SubtitleIndex(List<PrintLine> lines)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            // A rule before any plain text means there is no subtitle.
            if (lines[i].Type == "rule") return -1;
            if (IsText(lines[i]) && lines[i].Size != 2) return i;
        }
        return -1;
    }

    private static int TitleEnd(List<PrintLine> lines)
    {
        var i = 0;
        while (i < lines.Count && (lines[i].Type == "image" || (IsText(lines[i]) && lines[i].Size == 2))) i++;
        return i;
    }

    /// <summary>
    /// Peels trailing blocks of feed, code and optional text caption off the end, repeating while
    /// one matches. E.g. for [..., text, feed, qr, text], j steps back past the caption to the qr,
    /// finds the feed before it, and end becomes the feed's index.
    /// </summary>
    private static int CoreEnd(List<PrintLine> lines)
    {
        var end = lines.Count;
        while (true)
        {
            var j = end - 1;
            if (j >= 1 && IsText(lines[j]) && IsCode(lines[j - 1])) j--;
            if (j >= 1 && IsCode(lines[j]) && lines[j - 1].Type == "feed") { end = j - 1; continue; }
            break;
        }
        return end;
    }

    private static int FooterIndex(List<PrintLine> lines)
    {
        var end = CoreEnd(lines);
        var from = lines.FindLastIndex(l => l.Type == "rule");
        var j = end - 1;
        // The footer is the last line before CoreEnd, and only if it is plain-size text after the
        // last rule; otherwise the result is -1.
        return j <= from || j < 0 || !IsText(lines[j]) || lines[j].Size == 2 ? -1 : j;
    }
}
