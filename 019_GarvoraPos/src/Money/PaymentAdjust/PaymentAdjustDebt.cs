/*
 * Persists aborted payment-adjust jobs as one JSON file per debt and turns them back into
 * retryable attempts. ToAttempt rebuilds a mutable attempt from a debt, and With copies that
 * attempt's progress back into a new record, counting a try only when one happened. The store
 * serialises a debt, writes it to a temporary file, flushes it to disk and then moves it over the
 * final name. Saving, removal and listing all run under one shared lock. Listing skips files it
 * cannot read, filters by location and sorts oldest first, and the view helper formats a debt's
 * state and document progress.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>
/// An aborted payment-adjust job, kept durably and keyed by its opId.
/// </summary>
public sealed record PaymentAdjustDebt
{
    /// <summary>The operation id; the debt's file is named after it.</summary>
    public required string OpId { get; init; }

    public required string LocationId { get; init; }

    public required string OrderId { get; init; }

    public required string ReceiptId { get; init; }

    public int ReceiptNumber { get; init; }

    public string? OrderNumber { get; init; }

    /// <summary>"yyyy-MM-dd'T'HH:mm:ss'Z'"; oldest first in the worklist.</summary>
    public required string CreatedAt { get; init; }

    public required AdjustVerdict Verdict { get; init; }

    public string? Reason { get; init; }

    public string CountIn { get; init; } = "original";

    public bool TerminalVoided { get; init; }

    public required AdjustPair Pair { get; init; }

    public IReadOnlyList<JsonObject> DocsDone { get; init; } = [];

    public string? Stage { get; init; }

    public string? Error { get; init; }

    public bool Definite { get; init; }

    public int Attempts { get; init; }

    public string? LastTriedAt { get; init; }

    public ReceiptApproval? Approval { get; init; }

    /// <summary>Nothing issued and the failure was definite.</summary>
    public bool Droppable => DocsDone.Count == 0 && Definite;

    public PaymentAdjustAttempt ToAttempt()
    {
        // The documents are deep-cloned so the attempt can add to or change its list without
        // touching this record's list.
        PaymentAdjustAttempt attempt = new(OpId, OrderId, Verdict, Reason, CountIn, TerminalVoided, Pair)
        {
            Definite = Definite,
        };
        foreach (JsonObject doc in DocsDone)
            attempt.DocsDone.Add((JsonObject)doc.DeepClone());
        // A null or unrecognised stage name leaves the attempt's stage unset.
        if (Enum.TryParse<PaymentAdjustStage>(Stage, out PaymentAdjustStage stage))
            attempt.Stage = stage;
        attempt.Error = Error;
        return attempt;
    }

    /// <summary>
    /// The documents are cloned again so later changes to the attempt do not leak into the saved
    /// debt. With tried false, Attempts and LastTriedAt are kept; with tried true, an Attempts of 2
    /// becomes 3 and LastTriedAt becomes the current UTC time in the CreatedAt format.
    /// </summary>
    public PaymentAdjustDebt With(PaymentAdjustAttempt a, DateTimeOffset now, bool tried) => this with
    {
        DocsDone = a.DocsDone.Select(d => (JsonObject)d.DeepClone()).ToList(),
        Stage = a.Stage?.ToString(),
        Error = a.Error,
        Definite = a.Definite,
        Attempts = tried ? Attempts + 1 : Attempts,
        LastTriedAt = tried ? now.UtcDateTime.ToString(@"yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : LastTriedAt,
    };
}

/// <summary>The location's debts, one JSON file per debt, each written through a temporary file.</summary>
public sealed class PaymentAdjustDebtStore(string directory)
{
    string _directory = directory;
    readonly Lock _lock = new();

    public static PaymentAdjustDebtStore CreateDefault(string dataDir) =>
        new(Path.Combine(dataDir, "payment-adjust-debts"));

    public string Directory => _directory;

    public void Save(PaymentAdjustDebt debt)
    {
        var path = PathOf(debt.OpId);
        var tmp = path + ".tmp";
        // Serialisation happens before the lock is taken, and the UTF-8 encoder writes no
        // byte-order mark.
        var bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(debt, GarvoraJson.Options));
        using var scope = _lock.EnterScope();
        System.IO.Directory.CreateDirectory(_directory);
        // WriteThrough together with Flush(true) puts the bytes on disk before the rename.
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                   bufferSize: 4096, options: FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        // Replacing the file by a move means a reader sees either the previous content or the new
        // content, never a partial write.
        File.Move(tmp, path, overwrite: true);
    }

    public void Remove(string opId)
    {
        var path = PathOf(opId);
        using var scope = _lock.EnterScope();
        if (File.Exists(path))
            File.Delete(path);
    }

    public IReadOnlyList<PaymentAdjustDebt> Of(string locationId)
    {
        using var scope = _lock.EnterScope();
        if (!System.IO.Directory.Exists(_directory))
            return [];
        // Files that fail to parse yield null and are dropped by OfType. The ordinal sort works as
        // a time order because CreatedAt has a fixed-width UTC format.
        return System.IO.Directory.EnumerateFiles(_directory, "*.json")
            .Select(Read).OfType<PaymentAdjustDebt>()
            .Where(d => d.LocationId == locationId)
            .OrderBy(d => d.CreatedAt, StringComparer.Ordinal).ToList();
    }

    static PaymentAdjustDebt? Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<PaymentAdjustDebt>(File.ReadAllText(path, Encoding.UTF8), GarvoraJson.Options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    string PathOf(string opId)
    {
        // Each character that is not an ASCII letter or digit, '-' or '_' becomes '_', so "a/b.c"
        // maps to "a_b_c.json".
        var safe = new string(opId.Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
        return Path.Combine(_directory, safe + ".json");
    }
}

/// <summary>Display strings for the UI layer.</summary>
public static class PaymentAdjustDebtView
{
    /// <summary>
    /// With 0 documents this shows the failed text with the error, or a dash if there is none; with
    /// 1 it shows the first-done text; with 2 or more it shows the unconfirmed text.
    /// </summary>
    public static string StateText(PaymentAdjustDebt d, PosPaymentAdjustTexts t) => d.DocsDone.Count switch
    {
        0 => PosPaymentAdjustTexts.Fill(t.RuFailed, "error", d.Error ?? "—"),
        1 => t.RuFirstDone,
        _ => t.RuUnconfirmed,
    };

    /// <summary>
    /// Shows issued documents over the pair's total, for example 1/2.
    /// </summary>
    public static string DocsText(PaymentAdjustDebt d, PosPaymentAdjustTexts t) =>
        $"{t.RuDocs}: {d.DocsDone.Count.ToString(CultureInfo.InvariantCulture)}/{d.Pair.Docs.Count.ToString(CultureInfo.InvariantCulture)}";
}
