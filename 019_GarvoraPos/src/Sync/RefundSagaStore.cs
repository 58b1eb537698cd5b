using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.Core.Json;
using Garvora.Orders.Pay;
using Garvora.Pos.Money;
using Garvora.Sync;

namespace Garvora.Pos.Sync;

/// <summary>
/// One refund as a durable saga — the refund counterpart of
/// <see cref="PaymentSaga"/>. A refund does three things that the ordinary pipeline
/// has no invariant over: the registry write can fail without reporting a shape,
/// the cash-out depends on an open shift, and storno is only legal against an
/// “Отворен касов бон”. Done in the wrong order, a crash between the first and last
/// step leaves the money side (<c>ReceiptRefund</c> exported to НАП) and the fiscal
/// side (no storno) in disagreement. The saga is what makes the order — registry,
/// then cash, then fiscal — durable.
/// </summary>
public sealed record RefundSaga
{
    /// <summary>The saga's own Uuid7.</summary>
    public required string Id { get; init; }

    /// <summary>Refunds are owner-level, so the refund row lives on the owner
    /// chain; this id selects it.</summary>
    public required string OwnerId { get; init; }

    /// <summary>The location the refund posts onto.</summary>
    public required string LocationId { get; init; }

    /// <summary>The open shift captured at the start, while the cash-out was known to
    /// be allowed — see <see cref="Cash"/>.</summary>
    public required string? ShiftId { get; init; }

    /// <summary>The store-wide id of the SALE being refunded.</summary>
    public required string OriginalReceiptId { get; init; }

    /// <summary>The sale's receipt exactly as the device holds it. Embedding the whole
    /// snapshot keeps the line catalogue every cap is measured against, and the
    /// name/price the refund receipt prints, inside the saga.</summary>
    public Receipt? Sale { get; init; }

    /// <summary>Whether this sale already had non-voided partial refunds at the time
    /// the saga was built, so the caller can say "these items may already be
    /// refunded".</summary>
    public bool HadPriorRefunds { get; init; }

    /// <summary>What was asked. A whole-item input is how "refund everything" reads.</summary>
    public IReadOnlyList<RefundLineInput> Items { get; init; }

    /// <summary>The whole sale refunded in one step.</summary>
    public bool Full { get; init; }

    /// <summary>
    /// Optional free-text reason for the refund.
    /// </summary>
    public string? Reason { get; init; }
    public ReceiptPayMethod Method { get; init; }
    /// <summary>
    /// Null means the request did not specify whether to restock.
    /// </summary>
    public bool? Restock { get; init; }

    /// <summary>The captured state the goods/labour/drawer accounting derives
    /// from, frozen once here.</summary>
    public ReceiptAudit? Audit { get; init; }

    /// <summary>The refund amount as a money value, minor units.
    /// <c>Amount</c> stays for rendering and to match <c>ReceiptRefund.Amount</c>.</summary>
    public long AmountMinor { get; init; }

    /// <summary>The refund amount, for rendering. Money value is
    /// <see cref="AmountMinor"/>; this decimal only crosses at the rendering and
    /// pack-facing edges.</summary>
    public double Amount { get; init; }

    public required string CreatedAt { get; init; }

    // — the registry half: the authoritative receipt. The cash-out and the storno
    // are posted against what actually reached the registry.

    public RefundStep Registry { get; init; }

    /// <summary>The verdict's code when the registry is not accepted — the only
    /// reason worth showing a cashier.</summary>
    public string? RegistryCode { get; init; }

    /// <summary>The refund row the handler built, byte for byte.</summary>
    public Receipt? Refund { get; init; }

    /// <summary>Set once sibling fences have seen the refunded goods. The flag is
    /// persisted on the saga, so a requeue cannot repeat it.</summary>
    public bool RiskRecorded { get; init; }

    // — the cash-out, registered only once the registry has accepted: money must
    // never leave a drawer for a shape НАП never received.

    public RefundStep Cash { get; init; }
    /// <summary>
    /// Kept as a separate value from Amount and not derived from it.
    /// </summary>
    public double CashAmount { get; init; }
    public string? CashCode { get; init; }

    // — storno: the fill that corrects the original vouchers; storno only runs
    // against an “Отворен касов бон”.

    public RefundStep Fiscal { get; init; }
    public IReadOnlyList<FiscalItemLine> FiscalLines { get; init; }
    /// <summary>
    /// The fiscal total is held in minor units as an int, not a long like AmountMinor.
    /// </summary>
    public int FiscalTotalMinor { get; init; }

    /// <summary>The code the gateway answered the storno with.</summary>
    public string? FiscalCode { get; init; }
    /// <summary>The receipt number minted for the corrective fiscal receipt.</summary>
    public string? FiscalReceiptNo { get; init; }

    // — the derived ids, one place. Computed, not serialized: the ids are pure
    // functions of Id.

    [JsonIgnore]
    public string RefundOpId => ReceiptsJournal.RefundOpId(Id);

    /// <summary>
    /// The same saga id always yields the same cash operation id, so re-posting after a crash
    /// repeats the id instead of creating a second payout.
    /// </summary>
    [JsonIgnore]
    public string CashOpId => DerivedOperationId(Id, "cash");

    /// <summary>
    /// Derived from RefundOpId, so the fiscal id is as stable across restarts as the refund op id.
    /// </summary>
    [JsonIgnore]
    public string FiscalOpId => "refund-" + RefundOpId;

    /// <summary>The number this refund answers to — the refund row's own, with the
    /// sale's <c>Number</c> as the fallback while no refund row with a number
    /// exists.</summary>
    [JsonIgnore]
    public int ShownNumber => Refund is { Number: > 0 } row ? row.Number : Sale?.Number ?? 0;

    // The restart gates. Each flag states the one thing the phase establishes; a
    // flag left unwritten by a crash always means "not yet done" and never "done".

    [JsonIgnore]
    public bool RegistryAccepted => Registry is RefundStep.Done or RefundStep.Skipped;
    /// <summary>
    /// NotNeeded counts as settled for cash only. Registry and fiscal must reach Done or Skipped.
    /// </summary>
    [JsonIgnore]
    public bool CashSettled => Cash is RefundStep.Done or RefundStep.Skipped or RefundStep.NotNeeded;
    [JsonIgnore]
    public bool FiscalSettled => Fiscal is RefundStep.Done or RefundStep.Skipped;

    // — finality. True once every phase has reached a terminal state.

    [JsonIgnore]
    public bool Complete => RegistryAccepted && CashSettled && FiscalSettled;

    /// <summary>
    /// Items defaults to empty so a saga whose JSON omits the list still has a non-null Items.
    /// </summary>
    public RefundSaga() => Items = [];

    /// <summary>Deterministic per saga AND PHASE: a Uuid7-shaped id whose 48-bit
    /// timestamp is the saga id's own (<see cref="Uuid7.TimestampMs"/>) and whose
    /// remaining bits come from a SHA-256 over the phase name and the saga id.</summary>
    internal static string DerivedOperationId(string sagaId, string phase)
    {
        long timestampMs = Uuid7.TimestampMs(sagaId);
        // Only the first 16 of SHA-256's 32 bytes are kept, and a UUID holds exactly 16. Prefixing
        // the phase makes the cash id and any other phase id of one saga differ.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes("off05-refund-" + phase + ":" + sagaId)).AsSpan(0, 16).ToArray();
        for (int i = 0; i < 6; i++)
            bytes[i] = (byte)(timestampMs >>> (8 * (5 - i)));
        // The high nibble of byte 6 carries the version, which is set to 7 here. The low nibble
        // keeps four hash bits.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x70);
        // The top two bits of byte 8 are forced to 10, the RFC 9562 variant, so the id parses as a
        // standard UUID.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        string Hex = Convert.ToHexStringLower(bytes);
        // Uses the 8-4-4-4-12 grouping of the 32 hex characters, which is the canonical lowercase
        // UUID text form.
        return $"{Hex[..8]}-{Hex.Substring(8, 4)}-{Hex.Substring(12, 4)}-{Hex.Substring(16, 4)}-{Hex.Substring(20)}";
    }

    /// <summary>Pure predicate callers can ask instead of parsing device messages.
    /// Case-insensitive: the refund handler's remaining-quantity refusal reads
    /// "... exceeds what is still refundable ...".</summary>
    public static bool ExceedsRemaining(string? code) =>
        code?.Contains("exceeds", StringComparison.OrdinalIgnoreCase) == true;
}

/// <summary>The registry outcome of a refund is uncertain — an identical refund is
/// still waiting to be confirmed or resolved.</summary>
public sealed class RefundUncertainException(RefundSaga saga, Exception inner)
    : Exception("refund registry uncertain", inner)
{
    public RefundSaga Saga { get; } = saga;
}

/// <summary>The store already held a saga in progress for the refund the caller
/// was about to start.</summary>
public sealed class RefundInFlightException(string sagaId) : InvalidOperationException(
    $"refund {sagaId} already in progress"
);

/// <summary>
/// One JSON file per refund saga under the device data dir — the refund
/// counterpart of <see cref="PaymentSagaStore"/>: every save writes a temporary
/// file through to disk and renames it over the saga file under the store lock,
/// so a save commits the whole file or nothing. Unreadable files are skipped.
/// </summary>
public sealed class RefundSagaStore(string directory)
{
    private string directory = directory;
    private readonly Lock _lock = new();

    public static RefundSagaStore CreateDefault(string dataDir) =>
        new(Path.Combine(dataDir, "refund-sagas"));

    public string Directory => directory;

    public void Save(RefundSaga saga)
    {
        string path = PathOf(saga.Id);
        string tmp = path + ".tmp";
        // The bytes are written as UTF-8 without a BOM. Serialization happens outside the lock, so
        // a serializer failure leaves both the lock and the files untouched.
        byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(saga, GarvoraJson.Options));
        using (_lock.EnterScope())
        {
            // The directory is created on first save, because All() and Get() treat a missing
            // directory as an empty store.
            System.IO.Directory.CreateDirectory(directory);
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // Flush(true) forces the bytes to the device before the rename. Without it, a
                // crash could leave a renamed but empty or partial saga file.
                stream.Flush(true);
            }
            // Replacing the file by rename means a reader sees the old file or the new one, never
            // a torn write. A crash before this line leaves only a stale .tmp, and All() never
            // lists it because it filters on *.json.
            File.Move(tmp, path, true);
        }
    }

    public void Remove(string id)
    {
        string path = PathOf(id);
        // Removing a saga that has no file is a no-op, so repeated cleanup is harmless.
        using (_lock.EnterScope()) if (File.Exists(path)) File.Delete(path);
    }

    public RefundSaga? Get(string id)
    {
        string path = PathOf(id);
        using (_lock.EnterScope()) return File.Exists(path) ? Read(path) : null;
    }

    public IReadOnlyList<RefundSaga> All()
    {
        using (_lock.EnterScope())
        {
            if (!System.IO.Directory.Exists(directory))
                return [];

            // Unreadable files come back as null from Read and are dropped here. Ordinal ordering
            // by Uuid7 id returns sagas in roughly creation order, so recovery replays the oldest
            // first.
            return [.. System.IO.Directory.EnumerateFiles(directory, "*.json").Select(Read).OfType<RefundSaga>().OrderBy(s => s.Id, StringComparer.Ordinal)];
        }
    }

    private static RefundSaga? Read(string path)
    {
        try
        {
            // Any file that fails to parse yields null instead of an exception, so one bad file
            // cannot block recovery of the others.
            return JsonSerializer.Deserialize<RefundSaga>(File.ReadAllText(path, System.Text.Encoding.UTF8), GarvoraJson.Options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
            { return null; }
    }

    /// <summary>The path a saga id maps to, after the id is checked.
    ///
    /// The id is untrusted input: only lowercase hex digits and hyphens are
    /// accepted, so an id such as "..\\logs\\x" can never join a path outside
    /// the store directory.</summary>
    private string PathOf(string id)
    {
        // The check accepts lowercase hex digits and '-', so no '.', '/' or '\\' can reach the
        // joined path. An uppercase id is rejected rather than mapped to a second file.
        if (string.IsNullOrEmpty(id) || id.Any(c => !(char.IsAsciiHexDigitLower(c) || char.IsAsciiDigit(c) || c == '-')))
            throw new ArgumentException("bad refund saga id: " + id, nameof(id));
        return Path.Combine(directory, id + ".json");
    }
}
