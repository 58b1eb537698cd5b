using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>
/// Corporate meal-account call seam. A scanned QR is only a code: lookup checks it and previews
/// who/what/balance WITHOUT touching the balance; redeem is the single counter write.
/// </summary>
public sealed class CorporateAccountsClient {
    private readonly MoneyPost _post;

    /// <summary>The base path of the corporate-account endpoints.</summary>
    public const string BasePath = "/admin/commerce/corporate-accounts";

    public CorporateAccountsClient(MoneyPost post) {
        _post = post;
    }

    /// <summary>
    /// Checks a scanned/keyed account reference and returns who it belongs to —
    /// balance/allowance/billing — WITHOUT charging anything. Throws
    /// <see cref="CorporateException"/> on a miss.
    /// </summary>
    public async Task<CorporatePreview> LookupAsync(string userId, string locationId, string code, CancellationToken ct = default) {
        JsonObject r = await CallAsync("/lookup", new JsonObject {
            ["userId"] = userId,
            ["locationId"] = locationId,
            ["code"] = code,
        }, ct).ConfigureAwait(false);
        return PreviewOf(r);
    }

    /// <summary>
    /// Charges a confirmed amount of a previously looked-up account — THE single counter write.
    /// A positive redeemedMinor from the server is taken as
    /// <see cref="CorporateRedeemed.ChargedMinor"/>; otherwise the requested amount is.
    /// </summary>
    public async Task<CorporateRedeemed> RedeemAsync(
        string userId, string locationId, string accountId, long amountMinor,
        string orderId, string? note, string? by, CancellationToken ct = default) {
        var b = new JsonObject {
            ["userId"] = userId,
            ["locationId"] = locationId,
            ["accountId"] = accountId,
            ["amountMinor"] = amountMinor,
            ["orderId"] = orderId,
        };
        // Blank note or by values are left out of the body rather than sent empty.
        if (!string.IsNullOrWhiteSpace(note)) b["note"] = note;
        if (!string.IsNullOrWhiteSpace(by)) b["by"] = by;
        JsonObject r = await CallAsync("/redeem", b, ct).ConfigureAwait(false);
        // A missing, zero or negative redeemedMinor falls back to the requested amount, e.g. no
        // field and 1250 requested gives 1250 charged; only a positive server figure overrides it.
        long charged = MoneyApi.Long(r, "redeemedMinor") is > 0 and var m ? m : amountMinor;
        return new CorporateRedeemed(charged, Postpaid: MoneyApi.Str(r, "billing") == "postpaid");
    }

    private async Task<JsonObject> CallAsync(string path, JsonObject body, CancellationToken ct) {
        try {
            return await _post(BasePath + path, body, ct).ConfigureAwait(false);
        } catch (StaffApiException e) when (e.Status == 0) {
            throw new CorporateException(CorporateReject.Unavailable);
        } catch (StaffApiException e) {
            // Any other status carries a server error code, which becomes the typed reject the
            // counter shows.
            throw new CorporateException(CorporateRejects.Of(e.ErrorCode));
        } catch (Exception e) when (e is HttpRequestException or IOException) {
            throw new CorporateException(CorporateReject.Unavailable);
        }
    }

    /// <summary>The lookup response → the shared shape. An invalid answer or no account id means
    /// the lookup failed, even on a 200 — the <c>reason</c> decides the copy.</summary>
    public static CorporatePreview PreviewOf(JsonObject r) {
        // A 200 with valid not exactly true, or with no accountId, still throws; a null valid
        // counts as invalid.
        if (MoneyApi.Bool(r, "valid") != true || MoneyApi.Str(r, "accountId") is not { } id)
            throw new CorporateException(CorporateRejects.Of(MoneyApi.Str(r, "reason")));
        JsonObject? allowance = r["allowance"] as JsonObject;
        return new CorporatePreview(
            AccountId: id,
            EmployeeName: MoneyApi.Str(r, "employeeName") ?? "",
            ClientName: MoneyApi.Str(r, "clientName"),
            BalanceMinor: MoneyApi.Long(r, "balanceMinor") is var bal && bal != null ? bal.Value : 0,
            SpendableMinor: Math.Max(0, MoneyApi.Long(r, "spendableMinor") ?? (bal ?? 0)),
            AllowancePeriod: allowance != null ? MoneyApi.Str(allowance, "period") : null,
            AllowanceMinor: MoneyApi.Long(allowance ?? new JsonObject(), "amountMinor") ?? MoneyApi.Long(r, "dailyAllowanceMinor"),
            SpentInPeriodMinor: MoneyApi.Long(r, "spentInPeriodMinor") ?? MoneyApi.Long(r, "spentTodayMinor") ?? 0,
            Postpaid: MoneyApi.Str(r, "billing") == "postpaid",
            CreditRemainingMinor: MoneyApi.Long(r, "creditRemainingMinor"));
    }
}

/// <summary>
/// One coherent "corporate meal account" UI state, so the shell renders a single object instead
/// of a field swarm.
/// </summary>
public sealed record CorporateUiState {
    public bool Busy { get; init; }
    public CorporatePreview? Preview { get; init; }
    /// <summary>The naive full-cart suggestion, shown as advice only.</summary>
    public double? Suggested { get; init; }
    public string? Error { get; init; }

    /// <summary>Presence is the applied state.</summary>
    public AppliedCorporate? Applied { get; init; }
}

/// <summary>The in-checkout guest type-ahead's directory — the brand's customers.db, pulled
/// from the DB bucket and read locally.</summary>
public sealed class GuestDirectory {
    private readonly Func<CancellationToken, Task<bool>> _available;
    private readonly Func<CancellationToken, Task<string?>> _ownerId;
    private readonly Func<string, string, CancellationToken, Task<byte[]>> _getBytes;
    private readonly MoneyPost _post;
    private readonly string _cacheDir;

    /// <summary>The brand's DB bucket.</summary>
    public const string DbBucket = "db.storage.example";

    /// <param name="available">The brand's customersAvailable flag (resolved settings).</param>
    /// <param name="ownerId">Who the customers object belongs under.</param>
    /// <param name="getBytes">Unauthenticated public-URL GET.</param>
    /// <param name="post">Authenticated POST — AddManualAsync uses POST /customers/manual.</param>
    /// <param name="cacheDir">The directory the pulled customers.db is written under.</param>
    public GuestDirectory(
        Func<CancellationToken, Task<bool>> available,
        Func<CancellationToken, Task<string?>> ownerId,
        Func<string, string, CancellationToken, Task<byte[]>> getBytes,
        MoneyPost post,
        string cacheDir) {
        _available = available;
        _ownerId = ownerId;
        _getBytes = getBytes;
        _post = post;
        _cacheDir = cacheDir;
    }

    /// <summary>
    /// The phone/name directory, freshly pulled when it exists. Any failure other than
    /// cancellation — brand off, no owner, network, a malformed snapshot — answers EMPTY.
    /// </summary>
    public async Task<IReadOnlyList<DirectoryGuest>> LoadAsync(CancellationToken ct = default) {
        // Availability, owner and download failures each return an empty list rather than
        // throwing; only cancellation escapes.
        if (!await SafeAvailable(ct).ConfigureAwait(false)) return [];
        string? owner;
        try {
            owner = await _ownerId(ct).ConfigureAwait(false);
        } catch (Exception e) when (e is not OperationCanceledException) {
            owner = null;
        }
        // A blank owner would build a path with no owner segment, so it stops here.
        if (string.IsNullOrWhiteSpace(owner)) return [];

        byte[] bytes;
        try {
            bytes = await _getBytes(DbBucket, $"users/{owner}/customers/customers.db", ct).ConfigureAwait(false);
        } catch (Exception e) when (e is not OperationCanceledException) {
            return [];
        }
        try {
            string dir = Path.Combine(_cacheDir, "customers-db");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "customers.db");
            // Each load overwrites the cached file, so the directory always reflects the latest
            // pull.
            await File.WriteAllBytesAsync(file, GunzipIfNeeded(bytes), ct).ConfigureAwait(false);
            return ReadDirectory(file);
        } catch (Exception e) when (e is not OperationCanceledException) {
            return [];
        }
    }

    /// <summary>
    /// A guest saved from the desktop through the staff manual-create endpoint (phone, plus the
    /// trimmed display name when there is one). Best-effort: false on any failure other than
    /// cancellation — the order never blocks on saving a guest.
    /// </summary>
    public async Task<bool> AddManualAsync(string phone, string? name, CancellationToken ct = default) {
        if (!await SafeAvailable(ct).ConfigureAwait(false)) return false;
        try {
            var body = new JsonObject { ["phone"] = phone };
            // Name is trimmed first, so an all-space name sends only the phone.
            string? displayName = name?.Trim();
            if (displayName is { Length: > 0 }) {
                body["displayName"] = displayName;
            }
            await _post("/customers/manual", body, ct).ConfigureAwait(false);
            return true;
        } catch (Exception e) when (e is not OperationCanceledException) {
            return false;
        }
    }

    /// <summary>
    /// A throwing availability check counts as off, except cancellation, which propagates.
    /// </summary>
    private async Task<bool> SafeAvailable(CancellationToken ct) {
        try { return await _available(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return false; }
    }

    /// <summary>
    /// One entry per phone alias, most recent orderer first. The database is opened read-only.
    /// </summary>
    internal static IReadOnlyList<DirectoryGuest> ReadDirectory(string file) {
        var sb = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder {
            DataSource = file,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection(sb.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The join yields one row per phone alias, so a guest with two phones appears twice; rows
        // with equal last_order_at are ordered by name.
        cmd.CommandText =
            "SELECT c.display_name, a.alias_key FROM customer c JOIN alias a " +
            "ON a.customer_id = c.customer_id AND a.kind = 'phone' " +
            "ORDER BY c.last_order_at DESC, c.display_name";
        using var r = cmd.ExecuteReader();
        var outList = new List<DirectoryGuest>();
        while (r.Read()) {
            // Alias keys may carry a "phone:" prefix; strip it and normalize to bare digits.
            string key = r.IsDBNull(1) ? "" : r.GetString(1);
            const string prefix = "phone:";
            if (key.StartsWith(prefix, StringComparison.Ordinal)) key = key[prefix.Length..];
            string phone = Debts.NormalizePhone(key);
            // Keys that normalize to no digits are dropped, as are null alias keys, which become
            // empty.
            if (phone.Length == 0) continue;
            string? name = r.IsDBNull(0) ? null : r.GetString(0);
            // Blank names become null so the type-ahead shows the phone alone.
            outList.Add(new DirectoryGuest(phone, string.IsNullOrWhiteSpace(name) ? null : name));
        }
        return outList;
    }

    /// <summary>gzip magic sniff (1f 8b) → ungzip, else the raw file.</summary>
    public static byte[] GunzipIfNeeded(byte[] bytes) {
        // Fewer than two bytes, or any other leading pair, is returned unchanged as a plain SQLite
        // file.
        if (bytes.Length < 2 || bytes[0] != 0x1f || bytes[1] != 0x8b) return bytes;
        using var src = new System.IO.Compression.GZipStream(new MemoryStream(bytes), System.IO.Compression.CompressionMode.Decompress);
        using var ms = new MemoryStream();
        src.CopyTo(ms);
        return ms.ToArray();
    }
}
