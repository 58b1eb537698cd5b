using System.Text.Json;
using Garvora.Core.Json;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Sync;

/// <summary>
/// One sale as a durable saga — the sale counterpart of <see cref="RefundSaga"/>: written
/// before the payment signal, kept until the receipt record is accepted, so a crash between
/// the payment and the record is resumed with the same receipt body (and opId).
/// </summary>
public sealed record SaleSaga
{
    public required string Id { get; init; }
    public required string OrderId { get; init; }
    public string? LocationId { get; init; }
    public string? DomainFolder { get; init; }
    public string? PaidAt { get; init; }

    /// <summary>The receipt-record body exactly as the journal carries it.</summary>
    public required string ReceiptBody { get; init; }
    public bool Offline { get; init; }
    public long CreatedAtMs { get; init; }
    public SalePhase Phase { get; init; }
    public int Attempts { get; init; }
    public string? LastCode { get; init; }
}

/// <summary>
/// One JSON file per sale saga, plus the parked offline sale — the sale counterpart of
/// <see cref="RefundSagaStore"/>: each save writes a temporary file through to disk and renames
/// it over the target under the store lock. Unreadable saga files are skipped.
/// </summary>
public sealed class SaleSagaStore(string directory)
{
    private const string OfflineSaleFile = "offline-sale.ctx";
    private readonly Lock _lock = new();

    public static SaleSagaStore CreateDefault(string dataDir) =>
        new(Path.Combine(dataDir, "sale-sagas"));

    public string Directory => directory;

    public void Save(SaleSaga saga) =>
        Write(PathOf(saga.Id), JsonSerializer.Serialize(saga, GarvoraJson.Options));

    public void Remove(string id)
    {
        string path = PathOf(id);
        using (_lock.EnterScope()) if (File.Exists(path)) File.Delete(path);
    }

    public IReadOnlyList<SaleSaga> All()
    {
        using (_lock.EnterScope())
        {
            if (!System.IO.Directory.Exists(directory))
                return [];
            return [.. System.IO.Directory.EnumerateFiles(directory, "*.json").Select(Read).OfType<SaleSaga>()
                .OrderBy(s => s.CreatedAtMs).ThenBy(s => s.Id, StringComparer.Ordinal)];
        }
    }

    /// <summary>The in-flight offline sale, kept so a restart finds the parked bill.</summary>
    public void SaveOfflineSale(OfflineSaleContext sale) =>
        Write(Path.Combine(directory, OfflineSaleFile), JsonSerializer.Serialize(sale, GarvoraJson.Options));

    /// <summary>Null when nothing is parked; a corrupt file throws (<see cref="JsonException"/>).</summary>
    public OfflineSaleContext? LoadOfflineSale()
    {
        string path = Path.Combine(directory, OfflineSaleFile);
        using (_lock.EnterScope())
            return File.Exists(path)
                ? JsonSerializer.Deserialize<OfflineSaleContext>(File.ReadAllText(path), GarvoraJson.Options)
                : null;
    }

    public void ClearOfflineSale()
    {
        string path = Path.Combine(directory, OfflineSaleFile);
        using (_lock.EnterScope()) if (File.Exists(path)) File.Delete(path);
    }

    private void Write(string path, string json)
    {
        string tmp = path + ".tmp";
        byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(json);
        using (_lock.EnterScope())
        {
            System.IO.Directory.CreateDirectory(directory);
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(tmp, path, true);
        }
    }

    private static SaleSaga? Read(string path)
    {
        try { return JsonSerializer.Deserialize<SaleSaga>(File.ReadAllText(path, System.Text.Encoding.UTF8), GarvoraJson.Options); }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException) { return null; }
    }

    /// <summary>The id comes from the receipt body (opId) or the order id: only letters, digits,
    /// '-' and '_' may join the store path.</summary>
    private string PathOf(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')))
            throw new ArgumentException("bad sale saga id: " + id, nameof(id));
        return Path.Combine(directory, id + ".json");
    }
}
