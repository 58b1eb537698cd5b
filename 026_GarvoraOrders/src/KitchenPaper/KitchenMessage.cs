using System.Collections.Generic;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// A kitchen message — free text from an operator to a station (or to all stations), printed as its own slip.
/// </summary>
public static class KitchenMessage
{
    /// <summary>Build the kitchen document for a message slip.</summary>
    public static KitchenDocument Build(KitchenMessageSlip d)
    {
        var paper = d.Paper ?? KitchenPaperSettings.None;
        var lines = new List<KitchenPrintLine>();

        // Header lines go through paper.HeadSize, with a line without a size treated as size 1.
        // Paper header and footer texts are added unscaled.
        void Head(KitchenPrintLine i) => lines.Add(KitchenPaperSettings.WithSize(i, paper.HeadSize(i.Size ?? 1)));

        Head(new KitchenPrintLine(Text: "*** " + d.Labels.Title + " ***", Align: "center", Bold: true, Size: 2));
        Head(new KitchenPrintLine(Text: "#" + d.OrderNumber, Align: "center", Bold: true, Size: 2));
        var sub = new List<string>();
        if (!string.IsNullOrEmpty(d.StationName)) sub.Add(d.StationName!);
        if (!string.IsNullOrEmpty(d.TableName)) sub.Add(d.Labels.Table + ": " + d.TableName);
        var hhmm = KitchenClock.HhMm(d.At);
        if (hhmm.Length > 0) sub.Add(hhmm);
        // Empty parts are left out so no stray separators appear, and the line is dropped when
        // nothing remains.
        if (sub.Count > 0) Head(new KitchenPrintLine(Text: string.Join(KitchenTicket.Sep, sub), Align: "center"));
        foreach (var h in paper.Header) lines.Add(new KitchenPrintLine(Text: h, Align: "center"));

        lines.Add(KitchenPrintLine.Rule());
        lines.Add(KitchenPaperSettings.WithSize(new KitchenPrintLine(Text: d.Text, Bold: true), paper.HeadSize(2)));
        lines.Add(KitchenPrintLine.Rule());
        if (!string.IsNullOrEmpty(d.FromName))
            lines.Add(new KitchenPrintLine(Text: d.Labels.From + ": " + d.FromName, Align: "center"));
        foreach (var f in paper.Footer) lines.Add(new KitchenPrintLine(Text: f, Align: "center"));

        // Only an exact width of 32 keeps 32 columns; null or any other value prints at 42.
        return new KitchenDocument(
            d.Width == 32 ? 32 : 42, lines, Cut: true, Codepage: KitchenTicket.CodepageOf(d.Codepage),
            Copies: paper.Copies, Rotate: paper.Rotate) { Kind = "kitchen.message" };
    }

    /// <summary>Normalise a station id for idempotency keys ('all' when empty).</summary>
    public static string StationKey(string? stationId)
    {
        var s = KitchenLineFormat.JsTrim(stationId ?? "");
        // A null or blank id gives the same key as a message to all stations.
        return s.Length > 0 ? s : "all";
    }

    /// <summary>Idempotency key for one queued kitchen message on one station's printer (orderId, msgId, station).</summary>
    public static string OpId(string orderId, string msgId, string? stationId) => $"kmsg:{orderId}:{msgId}:{StationKey(stationId)}";
}
