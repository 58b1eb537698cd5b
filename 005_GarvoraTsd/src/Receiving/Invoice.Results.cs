/*
 * Turns a recognition service's JSON reply into typed records. RecognitionState.Parse reads the
 * "state" field and, when it is done, passes the "result" object to InvoiceResult.Parse. That
 * method builds one InvoiceLine per line object, with its match status and candidate products.
 * Missing fields fall back to defaults such as an empty name, "low" confidence or a candidate
 * score of 0.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Receiving;

/// <summary>One invoice line with its catalogue match</summary>
public sealed record InvoiceLine(
    int Index,
    string RawName,
    double? Qty,
    string? Unit,
    string? QtyRaw,
    string Confidence,
    InvoiceMatch Match,
    string? ProductId,
    double? QtyInProductUnit,
    IReadOnlyList<InvoiceCandidate> Candidates,
    string? NewProductName);

/// <summary>Recognition result</summary>
public sealed record InvoiceResult(
    string? SupplierName,
    string? DocNumber,
    string? DocDate,
    IReadOnlyList<InvoiceLine> Lines)
{
    public static InvoiceResult Parse(JsonObject o)
    {
        var lines = new List<InvoiceLine>();
        // The index starts at -1 and is incremented before the object check, so Index keeps each
        // line's position in the JSON array even when entries are skipped; for example, lines
        // [obj, 5, obj] give indices 0 and 2.
        var i = -1;
        foreach (var node in TsdJson.Arr(o, "lines") ?? new JsonArray())
        {
            i++;
            if (node is not JsonObject l) continue;
            var m = TsdJson.Obj(l, "match")!;
            var cands = new List<InvoiceCandidate>();
            foreach (var cn in TsdJson.Arr(m, "candidates") ?? new JsonArray())
            {
                // Candidates without a productId are dropped rather than stored with an empty id.
                if (cn is not JsonObject c || TsdJson.Str(c, "productId") == null) continue;
                cands.Add(new InvoiceCandidate(TsdJson.Str(c, "productId")!, TsdJson.Num(c, "score") ?? 0, TsdJson.Num(c, "qtyInProductUnit")));
            }
            // Any match status other than "matched" or "ambiguous", including a missing one,
            // becomes New.
            lines.Add(new InvoiceLine(
                i,
                TsdJson.Str(l, "rawName") ?? "",
                TsdJson.Num(l, "qty"),
                TsdJson.Str(l, "unit"),
                TsdJson.Str(l, "qtyRaw"),
                TsdJson.Str(l, "confidence") ?? "low",
                TsdJson.Str(m, "status") switch { "matched" => InvoiceMatch.Matched, "ambiguous" => InvoiceMatch.Ambiguous, _ => InvoiceMatch.New },
                TsdJson.Str(m, "productId"),
                TsdJson.Num(m, "qtyInProductUnit"),
                cands,
                TsdJson.Str(TsdJson.Obj(m, "newProduct"), "name")));
        }
        return new InvoiceResult(TsdJson.Str(TsdJson.Obj(o, "supplier"), "name"), TsdJson.Str(o, "docNumber"), TsdJson.Str(o, "docDate"), lines);
    }
}

/// <summary>Recognition state</summary>
public abstract record RecognitionState
{
    /// <summary>
    /// The private constructor limits subclasses to the three nested records.
    /// </summary>
    private RecognitionState() { }

    public sealed record Running(string? Stage, int? LinesFound) : RecognitionState;
    public sealed record Done(InvoiceResult Result) : RecognitionState;
    public sealed record Failed(string Error) : RecognitionState;

    /// <summary>
    /// Any state other than "done" or "failed", including a missing one, is read as Running, with
    /// its progress taken from "progress". A done state without "result" is parsed from an empty
    /// object instead.
    /// </summary>
    public static RecognitionState Parse(JsonObject o) =>
        TsdJson.Str(o, "state") switch
        {
            "done" => new Done(InvoiceResult.Parse(TsdJson.Obj(o, "result") ?? new JsonObject())),
            "failed" => new Failed(TsdJson.Str(o, "error") ?? "recognition_failed"),
            _ => new Running(TsdJson.Str(TsdJson.Obj(o, "progress"), "stage"), TsdJson.Int(TsdJson.Obj(o, "progress"), "linesFound")),
        };
}
