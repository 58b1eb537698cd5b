using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Storage;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// The durable label-print surface the register reads: the signed-in account's shared
/// label-settings document, and the article-level product lookup behind both a ticket line's
/// expiry date and the Honor-Terminal's own-product query. The screen holds no
/// account name and no tenant bucket, so the store is handed both — one file, read and changed
/// by this terminal and every other, under one conditional write.
/// </summary>
public sealed class PosLabelStore
{
    private readonly IS3Storing _storage;
    private readonly Func<string> _bucket;
    /// <summary>
    /// Bucket and owner are resolved on every call, so a change of account or bucket reaches the
    /// next operation. A null or empty owner makes each method return its empty or default result
    /// without a storage call.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _owner;

    /// <summary>A lost conditional write re-reads and re-applies; this many changed tags in a row
    /// means the document is genuinely contested, and the caller reports that.</summary>
    public const int CasAttempts = 4;

    private readonly Func<DateTimeOffset> _now;

    public PosLabelStore(IS3Storing storage, Func<string> bucket, Func<CancellationToken, Task<string?>> owner,
        Func<DateTimeOffset>? now = null)
    { _storage = storage; _bucket = bucket; _owner = owner; _now = now ?? (() => DateTimeOffset.UtcNow); }

    private async Task<string?> ReadAsync(string key, CancellationToken ct)
    {
        // Cancellation through ct propagates, and any other failure is classified. NotFound reads as
        // no document; otherwise PeekText is tried, and only its null becomes an IOException,
        // which LoadAsync and ShelfLifeAsync turn into defaults.
        try { return await _storage.DownloadTextAsync(_bucket(), key, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            if (StorageReadFailures.Classify(ex) is StorageReadFailure.NotFound) return null;
            return _storage.PeekText(_bucket(), key)
                ?? throw new IOException("storage read failed: " + key, ex);
        }
    }

    // ---- label settings ---------------------------------------------------------------

    /// <summary>The document's settings half read from its text — the same <c>template</c> fallback a
    /// design publish writes, then the decoder's defaulting. <c>present</c> tells a seeded document
    /// from a missing one, so the caller knows which way to send the change back.</summary>
    public static PosLabelSettingsDoc ParseDoc(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new(PosLabelSettings.Default, new Dictionary<string, IReadOnlyDictionary<string, double>>(), false);
        JsonObject? doc;
        try { doc = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { doc = null; }
        if (doc is null)
            return new(PosLabelSettings.Default, new Dictionary<string, IReadOnlyDictionary<string, double>>(), false);
        // A document without a settings object is read as the settings themselves, which is the
        // template fallback. printed always comes from the root, and present is true even when
        // sanitizing leaves only defaults.
        var node = doc["settings"] as JsonObject ?? doc;
        return new(PosLabelSettingsRules.Sanitize(node), PosLabelSettingsRules.SanitizePrinted(doc["printed"]), true);
    }

    public async Task<PosLabelSettingsDoc> LoadAsync(CancellationToken ct = default)
    {
        var key = _owner(ct).ConfigureAwait(false);
        var owner = await key;
        if (string.IsNullOrEmpty(owner)) return ParseDoc(null);
        try { return ParseDoc(await ReadAsync(PosLabelSettingsRules.Path(owner), ct).ConfigureAwait(false)); }
        catch (IOException) { return ParseDoc(null); }
    }

    /// <summary>The document to upload: the new settings, the position memory, version and time, with
    /// everything else the document holds carried over untouched. <c>null</c> printed keeps the
    /// document's position map as it is. Text that is no JSON object, or an old template-only
    /// document, is replaced by a fresh one.</summary>
    public static string Compose(string? current, PosLabelSettings settings, IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>>? printed, DateTimeOffset now)
    {
        JsonObject? doc;
        try { doc = string.IsNullOrWhiteSpace(current) ? null : JsonNode.Parse(current) as JsonObject; }
        catch (JsonException) { doc = null; }
        doc ??= new JsonObject();
        // A template-only document is replaced before printed is read below, so none of its fields
        // survive, position memory included.
        if (doc["settings"] is null && doc["template"] is not null) doc = new JsonObject();
        var savedPrinted = printed ?? PosLabelSettingsRules.SanitizePrinted(doc["printed"]);
        doc["version"] = 1;
        doc["updatedAt"] = now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        doc["settings"] = PosLabelSettingsRules.ToJson(settings);
        // An empty position map drops the key instead of writing an empty object.
        if (savedPrinted.Count > 0) doc["printed"] = PosLabelSettingsRules.PrintedJson(savedPrinted);
        else doc.Remove("printed");
        return doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>Writes label settings conditionally on the document tag, stamping its
    /// <c>version</c> and time, replacing only <c>settings</c> and returning true when the write
    /// landed. <paramref name="printed"/> is the position memory to save (null keeps it).</summary>
    public async Task<bool> SaveAsync(PosLabelSettings settings, IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>>? printed = null, CancellationToken ct = default)
    {
        // The write gate is checked before any read, so a refused save costs no storage call.
        if (PosWriteGate.Current.Refuses(PosWritePoint.SettingsFile, nameof(SaveAsync))) return false;
        var key = _owner(ct).ConfigureAwait(false);
        var owner = await key;
        if (string.IsNullOrEmpty(owner)) return false;
        var s3key = PosLabelSettingsRules.Path(owner);
        var bucket = _bucket();
        // Each round re-reads and re-composes from the latest text. Only a failed precondition
        // starts another round, and after CasAttempts (4) lost races the result is false.
        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            string? etag = null;
            string? current;
            try
            {
                if (_storage is IS3ConditionalStoring condRead)
                {
                    var r = await condRead.DownloadTextWithEtagAsync(bucket, s3key, ct).ConfigureAwait(false);
                    current = r.Text; etag = r.Etag;
                }
                else current = await _storage.DownloadTextAsync(bucket, s3key, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A read failure other than NotFound aborts the save, so a document that could not be
                // read is never replaced by a freshly composed one.
                if (StorageReadFailures.Classify(ex) is not StorageReadFailure.NotFound) return false;
                current = null;
            }
            var body = Compose(current, settings, printed, _now());
            try
            {
                // With no tag, because the storage lacks conditional support or the tag is empty,
                // the upload is unconditional and the last writer wins.
                if (_storage is IS3ConditionalStoring cond && !string.IsNullOrEmpty(etag))
                    await cond.UploadTextConditionalAsync(bucket, s3key, body, etag, ct).ConfigureAwait(false);
                else
                    await _storage.UploadTextAsync(bucket, s3key, body, ct).ConfigureAwait(false);
                return true;
            }
            catch (S3PreconditionFailedException) { continue; }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>Resolves a ticket's <c>(SKU, product)</c> lines to label products. The account's
    /// product-info document answers when it carries the line's product; the names the
    /// screen already had fill the rest, so the language choice still works if that
    /// document is missing or partial.</summary>
    public async Task<IReadOnlyList<LabelProduct>> TicketProductsAsync(
        IEnumerable<(string Sku, string Name)> lines, CancellationToken ct = default)
    {
        var owner = await _owner(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(owner)) return [];
        // An IOException from the read is not caught here and reaches the caller.
        var fromStore = ParseProducts(await ReadAsync(ProductsRepository.ProductsKey(owner), ct).ConfigureAwait(false));
        return PosLabelData.TicketProducts(lines, fromStore);
    }

    /// <summary>A products.json document — tolerant: any parse failure yields an empty list, so a
    /// missing or odd website document never blocks a label.</summary>
    public static IReadOnlyList<LabelProduct> ParseProducts(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        JsonNode? root;
        try { root = JsonNode.Parse(text); } catch (JsonException) { return []; }
        // Only a root object holding a "products" object keyed by SKU yields entries; any other
        // shape gives an empty list.
        if (root is not JsonObject doc || doc["products"] is not JsonObject products)
            return [];
        var result = new List<LabelProduct>();
        foreach (var (sku, node) in products)
        {
            // Entries that LabelProduct.Parse rejects with null are skipped rather than failing
            // the whole list.
            var p = LabelProduct.Parse(sku, node);
            if (p is not null) result.Add(p);
        }
        return result;
    }

    /// <summary>The account's shelf-life control — the merchant's own fields on The Company →
    /// Label settings, written by the same Publish as <c>label-settings.json</c>. The screen
    /// gathers data here, like it gathers products: it knows no labels, no article, no
    /// conditional-write tag, and a missing document is <see cref="PosShelfLifeRules.Off"/>.</summary>
    public async Task<PosShelfLifeRules> ShelfLifeAsync(CancellationToken ct = default)
    {
        var key = _owner(ct).ConfigureAwait(false);
        var owner = await key;
        if (string.IsNullOrEmpty(owner)) return PosShelfLifeRules.Off;
        try { return PosShelfLifeRules.Parse(await ReadAsync(PosShelfLifeRules.Path(owner), ct).ConfigureAwait(false)); }
        catch (IOException) { return PosShelfLifeRules.Off; }
    }
}
