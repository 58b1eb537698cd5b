using System.Text.Json.Nodes;

namespace Garvora.Orders.Bill;

/// <summary>One printable line (client-rendered). Pure render data.</summary>
public sealed record PrintLine(
    string? Type = null,
    string? Text = null,
    string? Align = null,
    bool Bold = false,
    int? Size = null,
    string? Left = null,
    string? Right = null,
    string? Image = null,
    string? Code = null,
    int? Module = null,
    int? Count = null)
{
    /// <summary>Barcode symbology (e.g. QR, CODE128, CODE39, EAN13).</summary>
    public string? Symbology { get; init; }

    /// <summary>Barcode height.</summary>
    public int? BarHeight { get; init; }

    /// <summary>Typeface for the line. Absent = the client's current default.</summary>
    public string? Font { get; init; }

    /// <summary>Display height of the line. Absent = the client default.</summary>
    public int? Height { get; init; }

    /// <summary>Unwrapped variant of the line; not serialized.</summary>
    public string? Unwrapped { get; init; }

    /// <summary>Serializes to the protocol's <c>lines[]</c> element; null fields are omitted.</summary>
    public JsonObject ToJson()
    {
        // Unwrapped is never written here. Any other null member is left out rather than sent as a
        // JSON null.
        var obj = new JsonObject();
        if (Type is not null) obj["type"] = Type;
        if (Text is not null) obj["text"] = Text;
        if (Align is not null) obj["align"] = Align;
        // Only true is written. A false flag is omitted, the same as the cut, drawer and
        // partial-cut flags below.
        if (Bold) obj["bold"] = true;
        if (Size is int s) obj["size"] = s;
        if (Left is not null) obj["left"] = Left;
        if (Right is not null) obj["right"] = Right;
        if (Image is not null) obj["image"] = Image;
        if (Code is not null) obj["code"] = Code;
        if (Module is int m) obj["module"] = m;
        if (Count is int n) obj["count"] = n;
        if (Font is not null) obj["font"] = Font;
        if (Height is int h) obj["height"] = h;
        if (Symbology is not null) obj["symbology"] = Symbology;
        if (BarHeight is int bh) obj["barHeight"] = bh;
        return obj;
    }
}

/// <summary>A complete print job. Width is omitted when not set.</summary>
public sealed record PrintDocument(
    int? Width,
    IReadOnlyList<PrintLine> Lines,
    bool Cut = false,
    bool OpenDrawer = false)
{
    /// <summary>Printer codepage.</summary>
    public string? Codepage { get; init; }

    /// <summary>Number of copies (serialized capped at 5).</summary>
    public int Copies { get; init; } = 1;

    /// <summary>Partial cut instead of full cut.</summary>
    public bool PartialCut { get; init; }

    /// <summary>Pre-print beep.</summary>
    public PrintBeep? Beep { get; init; }

    /// <summary>Serializes to the protocol's job <c>data</c> payload.</summary>
    public JsonObject ToJson()
    {
        var obj = new JsonObject();
        if (Width is int w) obj["width"] = w;
        // The lines array is always written, so an empty job still sends an empty list. Lines must
        // not be null, because Select throws on a null source.
        obj["lines"] = new JsonArray([.. Lines.Select(l => l.ToJson())]);
        if (Cut) obj["cut"] = true;
        if (OpenDrawer) obj["openDrawer"] = true;
        if (Codepage is not null) obj["codepage"] = Codepage;
        // Copies of 1 or less, including zero or negative values, are left out so the client
        // prints once by default. Larger counts are capped, so 8 is sent as 5.
        if (Copies > 1) obj["copies"] = Math.Min(Copies, 5);
        if (PartialCut) obj["partialCut"] = true;
        if (Beep is not null) obj["beep"] = Beep.ToJson();
        return obj;
    }
}
