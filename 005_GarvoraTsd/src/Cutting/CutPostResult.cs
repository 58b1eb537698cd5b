/*
 * Holds the server's posting result and the HTTP backend for cutting. Every request body starts
 * from BaseAsync, which carries the owner id and the warehouse id. BasesAsync sends that body to
 * cut/bases and parses the reply with ParseBases. PostAsync extends it with PostBody and sends the
 * attempt's opId twice: in the body and as the Idempotency-Key header. As a result, a retried
 * attempt reuses the same key. Bases parsing drops malformed entries instead of failing, whereas
 * ParsePost throws when cuttingId is absent.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Cutting;

/// Server's posting result; equality compares the cutting id and the document ids.
public sealed record CutPostResult(string CuttingId, IReadOnlyList<string> DocIds, IReadOnlyDictionary<string, double> Shares, IReadOnlyDictionary<string, double> Consumed)
    {
    /// <summary>
    /// Shares and Consumed are ignored; doc ids must match in the same order.
    /// </summary>
    public bool Equals(CutPostResult? o) =>
        o is not null && CuttingId == o.CuttingId && DocIds.SequenceEqual(o.DocIds);

    /// <summary>
    /// Only the doc id count is hashed, which stays consistent with Equals because equal sequences
    /// have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(CuttingId, DocIds.Count);
    }

/// Reading response from server
public sealed class CuttingApiBackend : ICuttingBackend
    {
    TsdApi api;
    readonly string warehouseId;

    public CuttingApiBackend(TsdApi api, string warehouseId)
        {
        this.api = api;
        this.warehouseId = warehouseId;
        }

    /// <summary>
    /// The owner id is fetched again on every call, and each call returns a fresh object.
    /// </summary>
    async Task<JsonObject> BaseAsync() =>
        new() { ["userId"] = await api.OwnerIdAsync().ConfigureAwait(false), ["warehouseId"] = warehouseId };

    public async Task<TsdApiResult<CutBases>> BasesAsync() =>
        await api.PostJsonAsync("cut/bases", await BaseAsync().ConfigureAwait(false), ParseBases).ConfigureAwait(false);

    /// <summary>
    /// The header and the body opId share one value, so a resend of a preserved attempt is
    /// recognisable to the server.
    /// </summary>
    public async Task<TsdApiResult<CutPostResult>> PostAsync(CutDraft draft, CutAttempt attempt) =>
        await api.PostJsonAsync(
            "cut/post", PostBody(await BaseAsync().ConfigureAwait(false), draft, attempt), ParsePost,
            new Dictionary<string, string> { ["Idempotency-Key"] = attempt.OpId }).ConfigureAwait(false);

    /// <summary>Posting body; templateId is left out when the draft has none.</summary>
    public static JsonObject PostBody(JsonObject @base, CutDraft draft, CutAttempt attempt)
        {
        // Works on a deep clone so that the caller's base object is not modified.
        var body = (JsonObject)@base.DeepClone();
        body["opId"] = attempt.OpId;
        body["at"] = attempt.At;
        // A missing input product is sent as an empty string.
        body["inputProductId"] = draft.InputProductId ?? "";
        body["inputQty"] = draft.InputQty;
        if (draft.TemplateId is { } tid) body["templateId"] = tid;
        // The note is trimmed, and a blank or whitespace-only note is left out.
        if (!string.IsNullOrWhiteSpace(draft.Note)) body["note"] = draft.Note.Trim();
        body["outputs"] = new JsonArray(draft.Outputs.Select(x =>
        {
            var o = new JsonObject { ["productId"] = x.ProductId, ["qty"] = x.Qty };
            // costSharePct is added only when the output has one.
            if (x.CostSharePct is { } s) o["costSharePct"] = s;
            return (JsonNode)o;
        }).ToArray());
        return body;
        }

    /// templates: <c>{id,name,inputProductId,outputs:[{productId,yieldPct,costSharePct}]}</c>, products: id -> <c>{name,unit}</c>.
    public static CutBases ParseBases(JsonObject o)
        {
        // A missing templates array is treated as empty.
        var raw = TsdJson.Arr(o, "templates") ?? new JsonArray();
        // A template needs an id and an inputProductId, and its name falls back to the id. Each
        // output needs a productId and a yieldPct above zero. A template whose outputs all fail
        // these checks is dropped.
        var templates = raw.OfType<JsonObject>()
            .Where(t => TsdJson.Str(t, "id") != null && TsdJson.Str(t, "inputProductId") != null)
            .Select(t => new CutTemplate(
                TsdJson.Str(t, "id")!,
                TsdJson.Str(t, "name") ?? TsdJson.Str(t, "id")!,
                TsdJson.Str(t, "inputProductId")!,
                (TsdJson.Arr(t, "outputs") ?? new JsonArray()).OfType<JsonObject>()
                    .Where(x => TsdJson.Str(x, "productId") != null && (TsdJson.Num(x, "yieldPct") ?? 0) > 0)
                    .Select(x => new CutTemplateOutput(TsdJson.Str(x, "productId")!, TsdJson.Num(x, "yieldPct")!.Value, TsdJson.Num(x, "costSharePct")))
                    .ToList()))
            .Where(t => t.Outputs.Count > 0)
            .ToList();
        // Non-object product entries are skipped. The name falls back to the product id and the
        // unit falls back to an empty string.
        var products = new Dictionary<string, CutProductInfo>(StringComparer.Ordinal);
        if (TsdJson.Obj(o, "products") is { } m)
            foreach (var (pid, v) in m)
                if (v is JsonObject pj)
                    products[pid] = new CutProductInfo(TsdJson.Str(pj, "name") ?? pid, TsdJson.Str(pj, "unit") ?? "");
        // A missing warehouseId becomes an empty string.
        return new CutBases(TsdJson.Str(o, "warehouseId") ?? "", templates, products);
        }

    /// <summary>
    /// Throws InvalidOperationException when cuttingId is missing. Missing docIds, shares or
    /// consumed fields yield empty collections.
    /// </summary>
    public static CutPostResult ParsePost(JsonObject o) => new(
        TsdJson.Str(o, "cuttingId") ?? throw new InvalidOperationException("no cuttingId"),
        TsdJson.Strings(TsdJson.Arr(o, "docIds")).ToList(),
        Shares(TsdJson.Obj(o, "shares")),
        Shares(TsdJson.Obj(o, "consumed")));

    /// <summary>
    /// Keeps only entries whose value reads as a number; a null object gives an empty dictionary.
    /// </summary>
    internal static IReadOnlyDictionary<string, double> Shares(JsonObject? m)
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        if (m is null) return result;
        foreach (var (pid, _) in m)
            if (TsdJson.Num(m, pid) is { } v)result[pid] = v;

        return result;
    }
    }
