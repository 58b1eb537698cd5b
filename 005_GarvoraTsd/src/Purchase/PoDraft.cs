/*
 * Keeps the scanner's purchase-order draft as an immutable record whose edit methods return new
 * copies, and stores it as JSON under a scope string. ToJson and Parse round-trip the draft, but
 * Parse drops lines that lack a product id or have a non-positive qty, and it makes a fresh op-id
 * when none is stored. MemoryPoDraftStore keeps the JSON in a locked dictionary. FilePoDraftStore
 * writes one file per scope, named from a hash of the scope. In both stores, Load returns an empty
 * draft when nothing parseable is stored.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Tsd.Purchase;

/// <summary>
/// The scanner's working PO — supplier, lines, note and an op-id — frozen after a send failure: the
/// same op is replayed, a new one otherwise.
/// </summary>
public sealed record PoDraft(string? SupplierId, IReadOnlyList<PoLine> Lines, string Note, string OpId)
{
    public static PoDraft Empty(string? supplierId = null)
        => new(supplierId, Array.Empty<PoLine>(), "", Uuid7.Generate());

    /// <summary>+qty to an existing line, a new line goes first.</summary>
    public PoDraft Add(string productId, string name, string unit, double qty)
    {
        var i = Lines.ToList().FindIndex(l => l.ProductId == productId);
        // An unknown product is put at the front, so adding B to [A] gives [B, A].
        if (i < 0) return this with { Lines = [new(productId, name, unit, qty), .. Lines] };
        var list = Lines.ToList();
        // Quantities are summed and then rounded, so 0.1 + 0.2 is stored as 0.3 rather than
        // 0.30000000000000004.
        list[i] = list[i] with { Qty = Round6(list[i].Qty + qty) };
        return this with { Lines = list };
    }

    /// <summary>
    /// A qty of zero or less removes the line. A product id that is not in the list leaves the
    /// lines as they were, because this method never adds a line.
    /// </summary>
    public PoDraft SetQty(string productId, double qty) =>
        this with
        {
            Lines = qty <= 0
                ? Lines.Where(l => l.ProductId != productId).ToList()
                : Lines.Select(l => l.ProductId == productId ? l with { Qty = Round6(qty) } : l).ToList(),
        };

    /// <summary>After a confirmed send: same supplier, fresh list and op-id.</summary>
    public PoDraft Cleared() => Empty(SupplierId);

    public bool CanSend => SupplierId is not null && Lines.Count > 0;

    /// <summary>
    /// Lines are compared element by element, whereas record equality would compare only the list
    /// reference.
    /// </summary>
    public bool Equals(PoDraft? o) => o is not null
                                      && SupplierId == o.SupplierId && Note == o.Note && OpId == o.OpId
                                      && Lines.SequenceEqual(o.Lines);

    /// <summary>
    /// Only the line count goes into the hash, which keeps it in step with the element-wise Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(SupplierId, Note, OpId, Lines.Count);

    /// <summary>
    /// Rounds to six decimals, for example 1.23456789 becomes 1.234568.
    /// </summary>
    public static double Round6(double v) => Math.Round(v * 1e6) / 1e6;

    public string ToJson()
    {
        var obj = new JsonObject { ["note"] = Note, ["opId"] = OpId };
        // A null supplier is left out of the JSON, and Parse then reads it back as null.
        if (SupplierId is not null) obj["supplierId"] = SupplierId;
        obj["lines"] = new JsonArray(Lines.Select(l => (JsonNode)new JsonObject
        {
            ["productId"] = l.ProductId, ["name"] = l.Name, ["unit"] = l.Unit, ["qty"] = l.Qty,
        }).ToArray());
        return obj.ToJsonString();
    }

    public static PoDraft? Parse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        JsonObject? o;
        // Malformed text and JSON that is not an object both give null instead of an exception.
        try { o = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { return null; }
        if (o is null) return null;
        var lines = (TsdJson.Arr(o, "lines") ?? new JsonArray())
            .OfType<JsonObject>()
            .Where(l => TsdJson.Str(l, "productId") is not null && TsdJson.Num(l, "qty") is > 0)
            .Select(l => new PoLine(TsdJson.Str(l, "productId")!, TsdJson.Str(l, "name") ?? TsdJson.Str(l, "productId")!,
                TsdJson.Str(l, "unit") ?? "", TsdJson.Num(l, "qty")!.Value))
            .ToList();
        return new PoDraft(TsdJson.Str(o, "supplierId"), lines, TsdJson.Str(o, "note") ?? "",
            TsdJson.Str(o, "opId") ?? Uuid7.Generate());
    }
}

/// <summary>Memory store for tests/embedding.</summary>
public sealed class MemoryPoDraftStore : IPoDraftStore
{
    private readonly Dictionary<string, string> _items = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public PoDraft Load(string scope)
    {
        // An unknown scope gives null text and therefore a new empty draft with a fresh op-id,
        // which is not saved.
        lock (_lock) return PoDraft.Parse(_items.GetValueOrDefault(scope)) ?? PoDraft.Empty();
    }

    public void Save(string scope, PoDraft draft) { lock (_lock) _items[scope] = draft.ToJson(); }

    public void Clear(string scope) { lock (_lock) _items.Remove(scope); }
}

/// <summary>One JSON file per scope under the given directory.</summary>
public sealed class FilePoDraftStore(string directory) : IPoDraftStore
{
    /// <summary>
    /// The name is the first 24 lowercase hex characters of the SHA-256 of the UTF-8 scope, so any
    /// scope gives a fixed-length file name.
    /// </summary>
    private string PathOf(string scope)
        => Path.Combine(directory,
            "po-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(scope)))[..24].ToLowerInvariant() + ".json");

    public PoDraft Load(string scope)
    {
        // A missing file or directory throws an IOException subtype, which ends in an empty draft.
        try { return PoDraft.Parse(File.ReadAllText(PathOf(scope))) ?? PoDraft.Empty(); }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
        return PoDraft.Empty();
    }

    public void Save(string scope, PoDraft draft)
    {
        // The directory is created on demand, and any write error reaches the caller.
        Directory.CreateDirectory(directory);
        File.WriteAllText(PathOf(scope), draft.ToJson());
    }

    public void Clear(string scope)
    {
        try { File.Delete(PathOf(scope)); }
        catch (IOException) {}
    }
}
