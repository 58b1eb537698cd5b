/*
 * Keeps a customer-debt ledger keyed by digit-only phone numbers. Pure rules turn record lists
 * into per-phone balances rounded to cents, and they back search, repayment checks and
 * credit-limit gates. DirectoryMatches merges directory contacts with those balances before
 * handing the combined list to Matches. DebtLedgerClient wraps each op ("list", "add", "credit")
 * with userId and locationId, posts it through MoneyPost and rethrows StaffApiException as
 * DebtLedgerException with the same status. Response records are deserialized one by one, so a
 * malformed entry is dropped and the rest of the list survives.
 */
using Garvora.Core.Json;
using Garvora.Orders.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
namespace Garvora.Pos.Money;
/// <summary>
/// One entry in the shop's customer-debt ledger: a <c>debt</c> raises the phone's balance, any other type (a repayment) lowers it.
/// </summary>
public sealed record DebtRecord
{
    public required string Id { get; init; }
    public required string Phone { get; init; }
    public string? Name { get; init; }
    public required string Type { get; init; }
    public required double Amount { get; init; }
    public string? Note { get; init; }
    public string Date { get; init; } = "";
    public string CreatedAt { get; init; } = "";
    public string? OrderId { get; init; }
    public string? LocationId { get; init; }
}
/// <summary>
/// A phone's net balance plus the name it was shopped under.
/// </summary>
public sealed record DebtBalance(string Phone, string? Name, double Balance);
/// <summary>
/// A guest the till sold to, with the name they were shopped under.
/// </summary>
public sealed record DebtGuest(string Phone, string? Name = null);
/// <summary>
/// A contact from the synced client directory, shown in the debt picker beside the balances.
/// </summary>
public sealed record DirectoryGuest(string Phone, string? Name = null);
/// <summary>
/// Pure rules of the customer-debt ledger: phone normalisation, balances, search, repayment check and the limit gate.
/// </summary>
public static class Debts
{
    /// <summary>
    /// Keeps only digit characters, so "+44 (20) 7946-0000" becomes "442079460000"; null input
    /// gives an empty string.
    /// </summary>
    public static string NormalizePhone(string input) => new string((input ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// The id depends only on the order id, cut to its first 60 characters, so every charge for one
    /// order gets the same record id.
    /// </summary>
    public static string ChargeRecordId(string orderId) => "debtord_" + Take(orderId, 60);

    public static double BalanceOf(IEnumerable<DebtRecord> records, string phone)
    {
        // Only the query phone is normalised; each record's Phone is compared as stored, so
        // records must already hold digit-only phones to be counted.
        var key = NormalizePhone(phone);
        var sum = (records ?? Array.Empty<DebtRecord>())
            .Where(r => r.Phone == key)
            .Sum(r => r.Type == "debt" ? r.Amount : -r.Amount);
        // Rounds to whole cents: a debt of 10.10 and a repayment of 3.35 give about 6.7499999,
        // which becomes 675 / 100 = 6.75.
        return KotlinMath.RoundToLong(sum * 100d) / 100d;
    }

    public static IReadOnlyList<DebtBalance> Balances(IEnumerable<DebtRecord> records)
    {
        // Records the first-seen order of phones; the descending sort is stable, so equal balances
        // keep that order.
        var order = new List<string>();
        var byPhone = new Dictionary<string, (string? Name, double Balance)>();
        foreach (var d in records ?? Array.Empty<DebtRecord>())
        {
            if (!byPhone.TryGetValue(d.Phone, out var e))
            {
                e = (null, 0d);
                order.Add(d.Phone);
            }
            // The name is the first non-blank one seen for the phone, and later names never
            // replace it; phones are grouped exactly as stored.
            byPhone[d.Phone] = (e.Name ?? (string.IsNullOrWhiteSpace(d.Name) ? null : d.Name), e.Balance + (d.Type == "debt" ? d.Amount : -d.Amount));
        }
        return order
            .Select(p => new DebtBalance(p, byPhone[p].Name, KotlinMath.RoundToLong(byPhone[p].Balance * 100d) / 100d))
            .OrderByDescending(b => b.Balance)
            .ToList();
    }

    public static IReadOnlyList<DebtBalance> Matches(IReadOnlyList<DebtBalance> balances, string query, int limit = 8)
    {
        var q = query.Trim().ToLowerInvariant();
        var digits = NormalizePhone(q);
        // An empty query keeps everything. With fewer than three digits, a query matches the name
        // or the phone: "an" checks names, and "ann 5" also matches phones containing "5". With
        // three or more digits only the phone is checked, so "555" ignores names.
        IReadOnlyList<DebtBalance> hits = q.Length == 0
            ? balances
            : balances.Where(c => digits.Length < 3
                ? (c.Name ?? "").ToLowerInvariant().Contains(q, StringComparison.Ordinal) || c.Phone.Contains(digits.Length > 0 ? digits : q, StringComparison.Ordinal)
                : c.Phone.Contains(digits, StringComparison.Ordinal)).ToList();
        // Ties on balance are ordered by name, with a missing name sorting as empty and therefore
        // first.
        return hits
            .OrderByDescending(b => b.Balance)
            .ThenBy(b => b.Name ?? "", StringComparer.Ordinal)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Uses the same 60-character truncation as charge ids, so one operation id always yields one
    /// repayment id.
    /// </summary>
    public static string RepaymentRecordId(string opId) => "debtrep_" + Take(opId, 60);

    public static IReadOnlyList<DebtBalance> DirectoryMatches(IReadOnlyList<DirectoryGuest> directory, IReadOnlyList<DebtBalance> balances, string query, int limit = 8)
    {
        var order = new List<string>();
        var byPhone = new Dictionary<string, DebtBalance>();
        // Re-putting a phone replaces its entry but keeps its original position in order.
        void Put(string phone, DebtBalance b)
        {
            if (!byPhone.ContainsKey(phone)) order.Add(phone);
            byPhone[phone] = b;
        }
        // Directory contacts come first with a zero balance; a contact whose phone has no digits
        // is skipped.
        foreach (var c in directory)
        {
            var phone = NormalizePhone(c.Phone);
            if (phone.Length != 0) Put(phone, new DebtBalance(phone, c.Name, 0d));
        }
        foreach (var b in balances)
        {
            // A ledger balance overwrites the zero from the directory, while the directory name
            // wins over the ledger name.
            Put(b.Phone, byPhone.TryGetValue(b.Phone, out var known)
                ? known with { Balance = b.Balance, Name = known.Name ?? b.Name }
                : b);
        }
        return Matches(order.Select(p => byPhone[p]).ToList(), query, limit);
    }

    public static RepayCheck RepayCheckOf(double amountMajor, double balanceMajor)
    {
        // The negated comparison also sends NaN to Empty.
        if (!(amountMajor > 0d)) return RepayCheck.Empty;
        // Allows half a cent of float error: against a balance of 10.00, 10.004 is Ok but 10.01 is
        // TooMuch.
        return amountMajor > balanceMajor + 0.005 ? RepayCheck.TooMuch : RepayCheck.Ok;
    }

    public static bool PhoneValid(string input)
    {
        var length = NormalizePhone(input).Length;
        return length >= 6 && length <= 15;
    }

    public static bool LimitExceeded(double balanceMajor, double addMajor, long? limitMinor)
    {
        var limit = limitMinor ?? 0L;
        if (limit <= 0L) return false;
        // Any credit (negative balance) counts as zero, and amounts are compared in minor units
        // with one unit of slack. With a limit of 5000, a balance of 49.00 plus 1.01 gives 5001,
        // which passes; plus 1.02 gives 5002, which is exceeded.
        return KotlinMath.RoundToLong((Math.Max(0d, balanceMajor) + addMajor) * 100d) > limit + 1L;
    }

    public static DebtLimitGate Gate(bool exceeded, bool? canApprove)
    {
        if (!exceeded) return DebtLimitGate.None;
        // Only an explicit false asks for a PIN; true or unknown approval rights get a
        // confirmation.
        return canApprove == false ? DebtLimitGate.Pin : DebtLimitGate.Confirm;
    }

    private static string Take(string s, int n) => s.Length <= n ? s : s.Substring(0, n);
}
public sealed class DebtLedgerException : Exception
{
    public DebtLedgerException(int status, string message) : base(message)
    {
        Status = status;
    }

    public int Status { get; }
}
/// <summary>
/// Online client of the customer-debt ledger endpoint.
/// </summary>
public sealed class DebtLedgerClient
{
    private readonly MoneyPost _post;
    public const string Path = "/admin/commerce/debts";

    public DebtLedgerClient(MoneyPost post)
    {
        _post = post;
    }

    public async Task<IReadOnlyList<DebtRecord>> ListAsync(string userId, string locationId, CancellationToken ct = default)
    {
        var response = await CallAsync(new JsonObject
        {
            ["op"] = "list",
            ["userId"] = userId,
            ["locationId"] = locationId,
        }, ct).ConfigureAwait(false);
        return Records(response);
    }

    public async Task<(bool, IReadOnlyList<DebtRecord>)> AddAsync(string userId, string locationId, DebtRecord record, CancellationToken ct = default)
    {
        // Optional fields are left out when null, and a blank name is left out too; an empty note
        // is still sent.
        var body = new JsonObject
        {
            ["id"] = record.Id,
            ["phone"] = record.Phone,
        };
        if (!string.IsNullOrWhiteSpace(record.Name)) body["name"] = record.Name;
        body["type"] = record.Type;
        body["amount"] = record.Amount;
        if (record.Note != null) body["note"] = record.Note;
        body["date"] = record.Date;
        body["createdAt"] = record.CreatedAt;
        if (record.OrderId != null) body["orderId"] = record.OrderId;
        if (record.LocationId != null) body["locationId"] = record.LocationId;
        var response = await CallAsync(new JsonObject
        {
            ["op"] = "add",
            ["userId"] = userId,
            ["locationId"] = locationId,
            ["record"] = body,
        }, ct).ConfigureAwait(false);
        // A response without an "applied" flag counts as not applied, and the returned records
        // come from the same response.
        return (MoneyApi.Bool(response, "applied") ?? false, Records(response));
    }

    /// <summary>The credit standing of one guest phone; a missing or unreadable answer reads as no credit.</summary>
    public async Task<CustomerCredit> CreditAsync(string userId, string locationId, string phone, CancellationToken ct = default)
    {
        var response = await CallAsync(new JsonObject
        {
            ["op"] = "credit",
            ["userId"] = userId,
            ["locationId"] = locationId,
            ["phone"] = phone,
        }, ct).ConfigureAwait(false);
        return CustomerCredit.Parse(response["credit"] as JsonObject)
            ?? new CustomerCredit(phone, 0, "none", "none", null, null, null);
    }

    private static IReadOnlyList<DebtRecord> Records(JsonObject response)
    {
        // A missing or non-array "records" field yields an empty list instead of an error.
        if (response["records"] is not JsonArray array) return Array.Empty<DebtRecord>();
        var records = new List<DebtRecord>();
        foreach (var node in array)
        {
            try
            {
                // A JSON null entry deserializes to null and is skipped; an entry that fails to
                // parse is swallowed here.
                var record = JsonSerializer.Deserialize<DebtRecord>(node, GarvoraJson.Options);
                if (record != null) records.Add(record);
            }
            catch (JsonException)
            {
            }
        }
        return records;
    }

    private async Task<JsonObject> CallAsync(JsonObject body, CancellationToken ct)
    {
        try
        {
            return await _post.Invoke(Path, body, ct).ConfigureAwait(false);
        }
        catch (StaffApiException e)
        {
            // The server error code is preferred as the message, with the original message as
            // fallback.
            throw new DebtLedgerException(e.Status, e.ErrorCode ?? e.Message);
        }
    }
}
