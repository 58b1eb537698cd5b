using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>
/// The two staff endpoints the island calls (spec 3.6.4): the live preview and the
/// single-settlement redeem, both behind
/// <c>/admin/commerce/corporate-accounts/*</c>. Codes read
/// <c>{ valid, reason, accountId, balanceMinor, allowance:{period,amountMinor} }</c>.
/// </summary>
public sealed class CorporateAccountsClient
{
    public const string BasePath = "/admin/commerce/corporate-accounts";
    private readonly MoneyPost _post;

    public CorporateAccountsClient(MoneyPost post) => _post = post;

    public async Task<CorporatePreview> LookupAsync(string userId, string locationId,
        string code, CancellationToken ct = default)
    {
        var r = await CallAsync(BasePath + "/lookup", new JsonObject
        {
            ["userId"] = userId, ["locationId"] = locationId, ["code"] = code,
        }, ct).ConfigureAwait(false);
        return PreviewOf(r);
    }

    public async Task<CorporateRedeemed> RedeemAsync(string userId, string locationId,
        string accountId, long amountMinor, string orderId, string? note, string? by,
        CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["userId"] = userId, ["locationId"] = locationId, ["accountId"] = accountId,
            ["amountMinor"] = amountMinor, ["orderId"] = orderId,
        };
        // A blank note or by is left out of the body rather than sent empty.
        if (!string.IsNullOrWhiteSpace(note)) body["note"] = note;
        if (!string.IsNullOrWhiteSpace(by)) body["by"] = by;

        var r = await CallAsync(BasePath + "/redeem", body, ct).ConfigureAwait(false);
        var redeemed = MoneyApi.Long(r, "redeemedMinor");
        // A missing, zero or negative redeemedMinor falls back to the requested amount. For
        // example, asking for 1500 with no redeemedMinor in the answer reports 1500.
        return new CorporateRedeemed(redeemed is > 0 ? redeemed.Value : amountMinor,
            MoneyApi.Str(r, "billing") == "postpaid");
    }

    /// <summary>
    /// Transport failures and refusals keep their half of the contract apart: a refusal
    /// carries a code, the wire losing the request carries 0. Both are recoverable at the
    /// checkout; nothing is stranded, so neither is a journal event.
    /// </summary>
    private async Task<JsonObject> CallAsync(string path, JsonObject body, CancellationToken ct)
    {
        try
        {
            return await _post(path, body, ct).ConfigureAwait(false);
        }
        catch (StaffApiException r) when (r.Status == 0)
        {
            // Status 0 means no answer came back. This filtered catch must stay before the general
            // StaffApiException catch, or the status would go through the code table instead of
            // mapping to Unavailable.
            throw new CorporateException(CorporateReject.Unavailable);
        }
        catch (StaffApiException r)
        {
            throw new CorporateException(CorporateRejects.Of(r.ErrorCode));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Raw transport failures also become Unavailable. Any other exception propagates
            // unchanged.
            throw new CorporateException(CorporateReject.Unavailable);
        }
    }

    public static CorporatePreview PreviewOf(JsonObject r)
    {
        // { valid:false } or a missing id is a refusal with its code, never a clientName
        // ghost the receipt would print.
        if (MoneyApi.Bool(r, "valid") != true || MoneyApi.Str(r, "accountId") is not { } id)
            throw new CorporateException(CorporateRejects.Of(MoneyApi.Str(r, "reason")));

        // A missing balanceMinor is 0, and it stands in for spendableMinor when that is absent.
        // Spendable is floored at 0, so a spendable of -200 becomes 0.
        var balance = MoneyApi.Long(r, "balanceMinor") ?? 0;
        // An allowance that is not an object is treated as absent. The amount then comes from
        // dailyAllowanceMinor, and spent falls back to spentTodayMinor, then 0.
        var allow = r["allowance"] as JsonObject;
        return new CorporatePreview(
            AccountId: id,
            EmployeeName: MoneyApi.Str(r, "employeeName") ?? "",
            ClientName: MoneyApi.Str(r, "clientName"),
            BalanceMinor: balance,
            SpendableMinor: Math.Max(0, MoneyApi.Long(r, "spendableMinor") ?? balance),
            AllowancePeriod: allow is null ? null : MoneyApi.Str(allow, "period"),
            AllowanceMinor: (allow is null ? null : MoneyApi.Long(allow, "amountMinor"))
                            ?? MoneyApi.Long(r, "dailyAllowanceMinor"),
            SpentInPeriodMinor: MoneyApi.Long(r, "spentInPeriodMinor")
                                ?? MoneyApi.Long(r, "spentTodayMinor") ?? 0,
            Postpaid: MoneyApi.Str(r, "billing") == "postpaid",
            CreditRemainingMinor: MoneyApi.Long(r, "creditRemainingMinor"));
    }
}
